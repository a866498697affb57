/*
 * Turns raw vertical and horizontal wheel messages from a window procedure into fractional scroll
 * amounts and hands them to WheelerDealer for the given root visual. Alt turns a vertical wheel
 * into horizontal scrolling. Only no modifier, or Shift, Alt or Control alone, is accepted.
 */
using System;
using System.Windows.Input;

namespace LINQPad.UI;

class WindowsTrackPadHandler
{
	public static IntPtr HandleWndProc(System.Windows.UIElement rootVisual, IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
	{
		ModifierKeys modifiers = default;
		
		const uint WM_MOUSEHWHEEL = 0x020E;
		
		// Modifiers are read only for wheel messages; combinations such as Ctrl+Shift fail the
		// pattern and leave the message unhandled.
		var isSupported = msg is (int)Native.GenericWindowMessages.WM_MOUSEWHEEL
			or (int)WM_MOUSEHWHEEL && (modifiers = QuaneniaSoftware.Windows.XPConfig.GetModifiers()) is
				ModifierKeys.None or ModifierKeys.Shift or ModifierKeys.Alt or ModifierKeys.Control;

		if (isSupported)
		{
			var isHorizontal = msg == (int)WM_MOUSEHWHEEL || modifiers == ModifierKeys.Alt;

			// Full delta is 120.
			var delta = (wParam.ToInt64() >> 16) & 0xffff;

			// The high word is cast to short for its sign. For example, 0xFF88 becomes -120,
			// giving an amount of -1, one full notch.
			var amount = (double)(short)delta / 120;
			
			// The horizontal wheel's sign is flipped before dispatch, while Alt-redirected
			// vertical input keeps its own sign.
			if (msg == (int)WM_MOUSEHWHEEL)
				amount = -amount;
			
			if (WheelerDealer.HandleWheelEvent(rootVisual, isHorizontal ? amount : 0, isHorizontal ? 0 : amount, modifiers))
				handled = true;
		}
		
		// Always returns zero; the caller learns whether the message was consumed only from the
		// handled flag.
		return IntPtr.Zero;
	}
}
