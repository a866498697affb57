/*
 * A TabControl that uses the standard TabControl style but ignores Ctrl+Tab and Ctrl+Shift+Tab.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LINQPad.UI;

class MyQueriesSamplesTabControl : TabControl
{
	static MyQueriesSamplesTabControl () => DefaultStyleKeyProperty.OverrideMetadata (typeof (MyQueriesSamplesTabControl), new FrameworkPropertyMetadata (typeof (TabControl)));

	public MyQueriesSamplesTabControl ()
	{
		Style = (Style) FindResource (typeof (TabControl));
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		// Returning without calling base stops the TabControl's own tab switching on these two key
		// combinations.
		if (e.Key == Key.Tab && KeyboardManager.Modifiers is ModifierKeys.Control or (ModifierKeys.Control | ModifierKeys.Shift))
			return;

		base.OnKeyDown(e);
	}
}
