/*
 * A left-aligned RadioButton subclass that applies the RadioButton style found in resources once
 * loaded. CheckedTrue reads an unset state as false.
 */
using System.Windows;

namespace LINQPad.UI.Dialogs;

class RadioButtonEx : System.Windows.Controls.RadioButton
{
	static RadioButtonEx() => DefaultStyleKeyProperty.OverrideMetadata (typeof (RadioButtonEx),  new FrameworkPropertyMetadata (typeof (System.Windows.Controls.RadioButton)));

	public RadioButtonEx (string? content = null) {
		Content = content;
		HorizontalAlignment = HorizontalAlignment.Left;
		
		Loaded += (_, _) => Style = (Style?) FindResource (typeof (System.Windows.Controls.RadioButton));
	}

	public bool CheckedTrue => IsChecked.GetValueOrDefault();
}
