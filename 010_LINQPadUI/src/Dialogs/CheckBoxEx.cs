/*
 * A left-aligned CheckBox subclass that draws with CheckBox styling and reads its three-state
 * value as a plain bool, where null counts as false.
 */
using System.Windows;
using System.Windows.Controls;

namespace LINQPad.UI.Dialogs;

class CheckBoxEx : CheckBox
{
	static CheckBoxEx() => DefaultStyleKeyProperty.OverrideMetadata (typeof (CheckBoxEx), new FrameworkPropertyMetadata (typeof (CheckBox)));

	public CheckBoxEx (object? content = null) {
		Content = content;
		HorizontalAlignment = HorizontalAlignment.Left;

		// Implicit styles match only the exact type, so the CheckBox style in scope is looked up
		// and applied once the control has loaded.
		Loaded += (_, _) => Style = (Style?) FindResource (typeof (CheckBox));
	}

	public bool CheckedTrue {
		get => IsChecked.GetValueOrDefault();

		set => IsChecked = value;
	}
}
