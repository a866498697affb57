/*
 * Creates MenuItemAdapter objects: separators, routed-command items with an image, or text items
 * with nested sub-items.
 */
using System.Windows.Input;
using Image = System.Windows.Controls.Image;

namespace LINQPad.UI;

interface IMenuItemAdapterFactory
{
	MenuItemAdapter CreateSeparator();
	MenuItemAdapter Create(RoutedUICommand cmd, Image img);
	MenuItemAdapter Create(string text, IEnumerable<MenuItemAdapter> subItems);
}
