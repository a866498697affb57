/*
 * Picks a template for a combo box item by walking up the visual tree from its container. Meeting
 * a ComboBoxItem means the item is in the dropdown list. Reaching the ComboBox or the tree's root
 * first means it is the selected-item display. Both templates start as a TextBlock bound to the
 * item itself and can be replaced.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LINQPad.UI
{
	public class ComboDropSelector : DataTemplateSelector
	{
		public DataTemplate DropDownTemplate { get; set; }
		public DataTemplate SelectionTemplate { get; set; }

		public ComboDropSelector()
		{
			DropDownTemplate = 
				new DataTemplate()
					.WithVisualTree (
						Factory.Create<TextBlock>()
							.AddBinding (TextBlock.TextProperty, new System.Windows.Data.Binding()));

			SelectionTemplate = 
				new DataTemplate()
					.WithVisualTree (
						Factory.Create<TextBlock>()
							.AddBinding (TextBlock.TextProperty, new System.Windows.Data.Binding()));
		}

		public override DataTemplate SelectTemplate (object item, DependencyObject container)
		{
			DependencyObject parent = container;

			while (parent != null)
			{
				if (parent is ComboBoxItem)
					return DropDownTemplate;
					
				// Stopping at the ComboBox keeps an enclosing ComboBoxItem of an outer combo box
				// from being mistaken for this one's dropdown.
				if (parent is ComboBox)
					break;

				parent = VisualTreeHelper.GetParent (parent);
			}

			return SelectionTemplate;
		}
	}
}
