/*
 * Key gesture that never matches while a chord key is pending, adds a Shift-timing rule for
 * Shift+Space, and can compare against KeyboardManager's modifier state instead of the event's.
 */
using System;
using System.Windows.Input;

namespace LINQPad.UI
{
	public class KeyGestureEx : KeyGesture
	{
		public KeyGestureEx(Key key, ModifierKeys modifierKeys = ModifierKeys.None) : base(key, modifierKeys)
		{
			
		}
		
		public override bool Matches(object targetElement, InputEventArgs inputEventArgs)
		{
			// don't run any commands while a chord exists
			if (ChordGesture.HasKeyPending())
				return false;

			if (inputEventArgs is KeyEventArgs args &&
				args.Key == Key.Space &&
				KeyboardManager.Modifiers == ModifierKeys.Shift)
			{
				// Shift+Space matches only when the previous action was a Shift key press and the
				// action before it was not a key-down within the last second.
				if (!WindowEx.PreviousKeyboardAction.IsDown ||
				    WindowEx.PreviousKeyboardAction.Key is not (Key.LeftShift or Key.RightShift)
				    || (WindowEx.PreviousPreviousKeyboardAction != null &&  WindowEx.PreviousPreviousKeyboardAction.Time > DateTime.UtcNow.AddSeconds(-1) && WindowEx.PreviousPreviousKeyboardAction.IsDown))
					return false;
			}
			
			if (KeyboardManager.EnableModifierKeyHack && inputEventArgs is KeyEventArgs kea)
			{
				// use Modifiers instead of kea.Modifiers
				var mods = KeyboardManager.Modifiers;
				
				// Compares the event's RealKey rather than Key.
				return kea.RealKey() == Key && mods == Modifiers;
			}

			return base.Matches(targetElement, inputEventArgs);
		}
	}
}
