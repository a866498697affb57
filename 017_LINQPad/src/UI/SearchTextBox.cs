/*
 * The text-box half of SearchTextBox (the SearchBox part is in CheckForUpdates.Wpf.cs): a plain TextBox whose text
 * is bound both ways to the search box's Text, so each keystroke raises TextChanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace LINQPad.UI;

internal partial class SearchTextBox
{
	public SearchTextBox (bool enableShortcut = true) : base (new TextBox { VerticalContentAlignment = VerticalAlignment.Center }, enableShortcut)
	{
		TextBox.SetBinding (TextBox.TextProperty, new Binding (nameof (Text)) { Source = this, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
	}
}
