/*
 * The combo-box half of SearchComboBox (the SearchBox part is in CheckForUpdates.Wpf.cs): an editable ComboBox (its
 * drop-down holds earlier searches) whose text is bound both ways to the search box's Text. The shortcut hint keeps
 * clear of the drop-down arrow.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace LINQPad.UI;

internal partial class SearchComboBox
{
	const int DropDownArrowWidth = 18;

	public SearchComboBox (bool enableShortcut = true)
		: base (new ComboBox { IsEditable = true, IsTextSearchEnabled = false, VerticalContentAlignment = VerticalAlignment.Center }, enableShortcut, DropDownArrowWidth)
	{
		ComboBox.SetBinding (ComboBox.TextProperty, new Binding (nameof (Text)) { Source = this, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
	}
}
