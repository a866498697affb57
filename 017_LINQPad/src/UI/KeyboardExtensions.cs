/*
 * Classifies WPF keys as modifiers, letters, digits, symbols or cursor movers, and combines those
 * tests to decide whether a keystroke types text or may be a shortcut. The display methods turn
 * gestures into shortcut text: a collection is filtered, each KeyGesture becomes a modifier prefix
 * plus a key label, and the results are joined with " or ". Naming and parsing come in pairs:
 * ParseKeyName accepts what GetKeyName writes, and ParseModifier reads the modifier words
 * GetModifierNamePrefix writes. Every platform-dependent choice reads GlobalConstants.IsMac at
 * call time, and the class keeps no state of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace LINQPad.UI
{
	internal static class KeyboardExtensions
	{
		/// <summary>
		/// True for the left and right Windows, Alt, Ctrl and Shift keys, plus Key.System, which
		/// WPF reports in KeyEventArgs.Key while Alt is held; an Alt+F event therefore counts as a
		/// modifier unless RealKey is applied first.
		/// </summary>
		public static bool IsModifier(this Key key)
		{
			switch (key)
			{
				case Key.LWin:
				case Key.RWin:
				case Key.LeftAlt:
				case Key.RightAlt:
				case Key.LeftCtrl:
				case Key.RightCtrl:
				case Key.LeftShift:
				case Key.RightShift:
				case Key.System:
					return true;
			}

			return false;
		}

		/// <summary>
		///   Number keys (top-bar and numpad)
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		public static bool IsNumber(this Key key)
		{
			// Relies on D0–D9 and NumPad0–NumPad9 each being contiguous in the Key enum.
			if (key is >= Key.D0 and <= Key.D9)
				return true;

			if (key is >= Key.NumPad0 and <= Key.NumPad9)
				return true;

			return false;
		}

		public static bool IsLetter(this Key key)
		{
			return key is >= Key.A and <= Key.Z;
		}

		public static bool IsSymbolOrPunctuation(this Key key)
		{
			// The Multiply..Divide range also takes in Separator and Decimal, which sit between
			// them in the Key enum.
			if (key is >= Key.Multiply and <= Key.Divide)
				return true;

			// This range covers every Oem key from OemSemicolon through OemBackslash, including
			// AbntC1, AbntC2 and Oem8.
			if (key is >= Key.OemSemicolon and <= Key.OemBackslash)
				return true;

			if (key == Key.Space)
				return true;

			return false;
		}

		public static bool IsPrintable(this Key key, ModifierKeys mods)
		{
			if (key.IsModifier())
				return false;

			// Any modifier other than Shift, such as Ctrl+A or Alt+1, is not typing; Shift alone
			// still types, so Shift+A is printable.
			if (mods is not (ModifierKeys.None or ModifierKeys.Shift))
				return false;

			// Space passes through IsSymbolOrPunctuation, while Enter, Tab and cursor keys return
			// false here.
			if (key.IsLetter() == false &&
				key.IsNumber() == false &&
				key.IsSymbolOrPunctuation() == false)
				return false;

			return true;
		}

		/// <summary>
		///   Simple keys that move the cursor in an editbox (i.e. without Ctrl modifier or similar)
		/// </summary>
		public static bool IsCursorMover(this Key key)
		{
			// The method ignores modifiers; Tab, Back and Delete are not counted.
			switch (key)
			{
				case Key.Home:
				case Key.End:
				case Key.Up:
				case Key.Down:
				case Key.Left:
				case Key.Right:
				case Key.PageUp:
				case Key.PageDown:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		///   Keys that can potentially be (part of) a hotkey.
		/// </summary>
		/// <param name="key"></param>
		/// <param name="mods"></param>
		/// <returns></returns>
		public static bool IsPotentialHotKey(this Key key, ModifierKeys mods)
		{
			if (key.IsModifier())
				return false;

			// Plain or shifted letters and digits are ordinary typing, so A and Shift+1 are
			// rejected, while Ctrl+A, F5, Shift+Left and even a bare Comma or Space return true.
			if (mods is ModifierKeys.None or ModifierKeys.Shift)
			{
				if (key.IsLetter() ||
					key.IsNumber())
					return false;
			}

			return true;
		}

		/// <summary>
		///   CTRL (or CMD on Mac) is the primary modifier key.
		/// </summary>
		public static bool IsPrimaryModifier(this Key key)
		{
			// Mac uses the Windows (Command) keys and other platforms the Ctrl keys; the other
			// platform's keys return false, so LeftCtrl is not primary on Mac.
			return
				(GlobalConstants.IsMac && key is (Key.LWin or Key.RWin)) ||
				(!GlobalConstants.IsMac && key is (Key.LeftCtrl or Key.RightCtrl));
		}

		public static Key RealKey(this KeyEventArgs keyArgs)
		{
			// With Alt down, WPF sets Key to Key.System and puts the actual key in SystemKey;
			// Alt+F gives Key.System and SystemKey F, so F is returned. Otherwise SystemKey is
			// None and Key is used.
			return keyArgs.SystemKey == Key.None ? keyArgs.Key : keyArgs.SystemKey;
		}

		public static bool Matches(this InputGestureCollection gestures, InputEventArgs inputArgs, object targetElement = null)
		{
			// OfType skips entries that are not InputGestures, and an empty collection yields
			// false; targetElement goes unchanged to each gesture's Matches.
			return gestures.OfType<InputGesture>().Any(g => g.Matches(targetElement, inputArgs));
		}

		public static string GetGestureString(this RoutedUICommand cmd)
		{
			return cmd.InputGestures.GetDisplayString();
		}

		public static string GetDisplayString(this InputGestureCollection inputGestures)
		{
			// The sequence stays lazy: the filters below wrap it, and each Any call and the final
			// Select enumerate it afresh.
			var gestures = inputGestures.OfType<InputGesture>();


			// On Windows, when both Ctrl+Shift+Minus and Ctrl+Shift+Num- are bound, hide the numpad one.
			if (!GlobalConstants.IsMac &&
				gestures.Any(g => g is KeyGesture k && (k.Key == Key.OemMinus && k.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))) &&
				gestures.Any(g => g is KeyGesture k && (k.Key == Key.Subtract && k.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))))
				gestures = gestures.Where
				(
					g => !(g is KeyGesture k) || !(k.Key == Key.Subtract && k.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
				);


			// The same rule applies to Ctrl+Shift+Plus and the numpad Add key; only the numpad
			// entry is removed, and only when both are bound.
			if (!GlobalConstants.IsMac &&
				gestures.Any(g => g is KeyGesture k && (k.Key == Key.OemPlus && k.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))) &&
				gestures.Any(g => g is KeyGesture k && (k.Key == Key.Add && k.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))))
				gestures = gestures.Where
				(
					g => !(g is KeyGesture k) || !(k.Key == Key.Add && k.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
				);

			// Gestures other than ChordGesture or KeyGesture map to null and are dropped. On
			// Windows, Ctrl+S plus Ctrl+Shift+S gives "Ctrl+S or Ctrl+Shift+S", and an empty
			// collection gives an empty string.
			return string.Join
			(
				" or ",
				gestures.Select
					(
						g =>
						{
							if (g is ChordGesture chord)
								return chord.GetDisplayString();

							if (g is KeyGesture kk)
								return kk.GetDisplayString();

							return null;
						}
					)
					.Where(s => s != null)
			);
		}

		/// <summary>
		/// Returns null for a null gesture instead of throwing.
		/// </summary>
		public static string GetDisplayString(this KeyGesture gesture)
		{
			if (gesture == null)
				return null;

			// On Windows the prefix already ends with its separator, so plain concatenation works:
			// Control|Shift with OemMinus becomes "Ctrl+Shift+Minus", and on Mac "⌃⇧−".
			var prefix = gesture.Modifiers.GetDisplayStringPrefix();
			prefix += gesture.Key.GetDisplayString();
			return prefix;
		}

		public static string GetDisplayStringPrefix(this ModifierKeys modifiers, bool noTrailingSeparator = false)
		{
			if (GlobalConstants.IsMac)
			{
				var s = "";
				// Mac glyphs come in the fixed order Control, Option, Shift, Command with no
				// separators, so noTrailingSeparator has no effect here; "> 0" works because each
				// flag is a positive bit.
				if ((modifiers & ModifierKeys.Control) > 0)
					s += "⌃";
				if ((modifiers & ModifierKeys.Alt) > 0)
					s += "⌥";
				if ((modifiers & ModifierKeys.Shift) > 0)
					s += "⇧";
				if ((modifiers & ModifierKeys.Windows) > 0)
					s += "⌘";
				return s;
			}
			else
			{
				var s = "";
				// This branch never writes the Windows flag, so Ctrl|Windows shows only "Ctrl+".
				if ((modifiers & ModifierKeys.Control) > 0)
					s += "Ctrl+";
				if ((modifiers & ModifierKeys.Alt) > 0)
					s += "Alt+";
				if ((modifiers & ModifierKeys.Shift) > 0)
					s += "Shift+";


				// Only the final "+" is removed: Control|Shift gives "Ctrl+Shift", and None stays
				// empty.
				if (noTrailingSeparator && s.Length > 0 && s.EndsWith("+"))
					s = s.Substring(0, s.Length - 1);


				return s;
			}
		}

		public static string GetDisplayString(this Key key, bool partOfChord = false)
		{
			if (GlobalConstants.IsMac)
			{
				switch (key)
				{
					case Key.Up:              return "▲";
					case Key.Down:            return "▼";
					case Key.Left:            return "◀";
					case Key.Right:           return "▶";
					case Key.PageUp:          return "↑";
					case Key.PageDown:        return "↓";
					case Key.Home:            return "↖";
					case Key.End:             return "↘";
					case Key.Tab:             return "⇥";
					case Key.Enter:           return "⏎";
					case Key.Escape:          return "⎋";
					case Key.Back:            return "⌫";
					case Key.Delete:          return "⌦";
					case Key.OemComma:        return ",";
					case Key.OemPeriod:       return ".";
					case Key.OemSemicolon:    return ";";
					case Key.OemMinus:        return "−";
					case Key.OemPlus:         return "+";
					case Key.Add:             return "=";
					case Key.Subtract:        return "—";
					case Key.Multiply:        return "★";
					case Key.Divide:          return "➗";
					case Key.OemQuestion:     return "/";
					case Key.OemPipe:         return @"\";
					case Key.OemBackslash:    return @"\";
					case Key.OemQuotes:       return "'";
					case Key.OemTilde:        return "`";
					case Key.OemOpenBrackets: return "[";
					case Key.OemCloseBrackets:return "]";
					default:
						// Unlisted keys reach this default: D0–D9 become their digit by offset
						// from D0 (D7 − D0 = 7 gives "7"), and every other key uses its enum name,
						// such as "F5" or "NumPad3".
						if (key is >= Key.D0 and <= Key.D9)
							return (key - Key.D0).ToString();
						else
							return key.ToString();
				}
			}
			else
			{
				// partOfChord only changes OemComma, spelling it "Comma" instead of ","; the Mac
				// labels ignore it. OemPipe and OemBackslash share the "\" label on both
				// platforms.
				switch (key)
				{
					case Key.Up:              return "▲";
					case Key.Down:            return "▼";
					case Key.Left:            return "◀";
					case Key.Right:           return "▶";
					case Key.PageUp:          return "PgUp";
					case Key.PageDown:        return "PgDn";
					case Key.Home:            return "Home";
					case Key.End:             return "End";
					case Key.Tab:             return "Tab";
					case Key.Enter:           return "Enter";
					case Key.Escape:          return "Esc";
					case Key.Back:            return "⌫";
					case Key.Delete:          return "Del";
					case Key.Insert:          return "Ins";
					case Key.OemComma:        return partOfChord ? "Comma" : ",";
					case Key.OemPeriod:       return ".";
					case Key.OemSemicolon:    return ";";
					case Key.OemMinus:        return "Minus";
					case Key.OemPlus:         return "Plus";
					case Key.Add:             return "Num➕";
					case Key.Subtract:        return "Num—";
					case Key.Multiply:        return "Num★";
					case Key.Divide:          return "Num/";
					case Key.OemQuestion:     return "/";
					case Key.OemPipe:         return @"\";
					case Key.OemBackslash:    return @"\";
					case Key.OemQuotes:       return "'";
					case Key.OemTilde:        return "`";
					case Key.OemOpenBrackets: return "[";
					case Key.OemCloseBrackets:return "]";
					default:
						if (key is >= Key.D0 and <= Key.D9)
							return (key - Key.D0).ToString();
						else
							return key.ToString();
				}
			}
		}

		/// <summary>
		/// Gives word names instead of GetDisplayString's glyphs, and ParseKeyName accepts each one
		/// back. Enter is "Enter" on Mac and "Return" elsewhere; ParseKeyName maps both to
		/// Key.Enter, so either reads back on any platform.
		/// </summary>
		public static string GetKeyName(this Key key)
		{
			switch (key)
			{
				case Key.Up:              return "Up";
				case Key.Down:            return "Down";
				case Key.Left:            return "Left";
				case Key.Right:           return "Right";
				case Key.PageUp:          return "PageUp";
				case Key.PageDown:        return "PageDown";
				case Key.Home:            return "Home";
				case Key.End:             return "End";
				case Key.Tab:             return "Tab";
				case Key.Enter:           return GlobalConstants.IsMac ? "Enter" : "Return";
				case Key.Escape:          return "Escape";
				case Key.Back:            return "Back";
				case Key.Delete:          return "Delete";
				case Key.OemComma:        return "Comma";
				case Key.OemPeriod:       return "Period";
				case Key.OemSemicolon:    return "Semicolon";
				case Key.OemMinus:        return "Minus";
				case Key.OemPlus:         return "Plus";
				case Key.Add:             return "Add";
				case Key.Subtract:        return "Subtract";
				case Key.Multiply:        return "Multiply";
				case Key.Divide:          return "Divide";
				case Key.OemQuestion:     return "Question";
				case Key.OemPipe:         return "Pipe";
				case Key.OemBackslash:    return "Backslash";
				case Key.OemQuotes:       return "Quotes";
				case Key.OemTilde:        return "Tilde";
				case Key.OemOpenBrackets: return "OpenBrackets";
				case Key.OemCloseBrackets:return "CloseBrackets";
				default:
					if (key is >= Key.D0 and <= Key.D9)
						return (key - Key.D0).ToString();
					else
						return key.ToString();
			}
		}

		public static Key? ParseKeyName(this string keyName)
		{
			// Accepts the names produced by GetKeyName.
			switch (keyName)
			{
				// Named cases match exact case only. A lowercase "up" still resolves through the
				// case-insensitive Enum.TryParse below, because Up is also the enum name, whereas
				// "comma" yields null.
				case "Up":            return Key.Up;
				case "Down":          return Key.Down;
				case "Left":          return Key.Left;
				case "Right":         return Key.Right;
				case "PageUp":        return Key.PageUp;
				case "PageDown":      return Key.PageDown;
				case "Home":          return Key.Home;
				case "End":           return Key.End;
				case "Tab":           return Key.Tab;
				case "Enter":         return Key.Enter;
				case "Return":        return Key.Enter;
				case "Escape":        return Key.Escape;
				case "Back":          return Key.Back;
				case "Delete":        return Key.Delete;
				case "Comma":         return Key.OemComma;
				case "Period":        return Key.OemPeriod;
				case "Semicolon":     return Key.OemSemicolon;
				case "Minus":         return Key.OemMinus;
				case "Plus":          return Key.OemPlus;
				case "Add":           return Key.Add;
				case "Subtract":      return Key.Subtract;
				case "Multiply":      return Key.Multiply;
				case "Divide":        return Key.Divide;
				case "Question":      return Key.OemQuestion;
				case "Pipe":          return Key.OemPipe;
				case "Backslash":     return Key.OemBackslash;
				case "Quotes":        return Key.OemQuotes;
				case "Tilde":         return Key.OemTilde;
				case "OpenBrackets":  return Key.OemOpenBrackets;
				case "CloseBrackets": return Key.OemCloseBrackets;
				case "0"  : case "1":
				case "2"  : case "3":
				case "4"  : case "5":
				case "6"  : case "7":
				case "8"  : case "9":
				{
					// Char arithmetic: "4" gives '4' − '0' = 4, and D0 + 4 is D4.
					return Key.D0 + keyName[0] - '0';
				}
				// Ignores case, so "f5" gives Key.F5; anything unparsable returns null rather than
				// throwing.
				default:
				{
					// This is just the official name.
					if (Enum.TryParse(typeof(Key), keyName, true, out var o))
						return (Key)o;
					else
						return null;
				}
			}
		}

		/// <summary>
		/// Writes the words ParseModifier reads (Control, Option, Shift, Command on Mac; Ctrl, Alt,
		/// Shift elsewhere), each with its trailing separator. Control|Shift gives "Control-Shift-"
		/// on Mac and "Ctrl+Shift+" elsewhere, and the Windows flag adds nothing off Mac.
		/// </summary>
		public static string GetModifierNamePrefix(this ModifierKeys modifiers)
		{
			string ctrl = GlobalConstants.IsMac ? "Control-" : "Ctrl+";
			string opt = GlobalConstants.IsMac ? "Option-" : "Alt+";
			string shift = GlobalConstants.IsMac ? "Shift-" : "Shift+";
			string win = GlobalConstants.IsMac ? "Command-" : "";

			var s = "";
			if ((modifiers & ModifierKeys.Control) > 0)
				s += ctrl;
			if ((modifiers & ModifierKeys.Alt) > 0)
				s += opt;
			if ((modifiers & ModifierKeys.Shift) > 0)
				s += shift;
			if ((modifiers & ModifierKeys.Windows) > 0)
				s += win;
			return s;
		}

		/// <summary>
		/// Combines parts with bitwise OR, so repeats such as "ctrl" and "Control" collapse into
		/// one flag. Unrecognised parts are reported to errorLog when it is given and are skipped,
		/// and an empty sequence yields None.
		/// </summary>
		public static ModifierKeys ParseModifierNames(this IEnumerable<string> parts, Action<string> errorLog = null)
		{
			var mods = ModifierKeys.None;
			foreach (var part in parts)
			{
				var m = ParseModifier(part);
				if (m == ModifierKeys.None)
				{
					errorLog?.Invoke("Unknown modifier: " + part);
					continue;
				}

				mods |= m;
			}

			return mods;
		}

		internal static ModifierKeys ParseModifier(string part)
		{
			// Matching ignores case; any word not listed returns None, which ParseModifierNames
			// treats as unknown.
			switch (part.ToLowerInvariant())
			{
				case "control":
				case "ctrl":    return ModifierKeys.Control;
				case "alt":  
				case   "option": return ModifierKeys.Alt;
				case "shift":   return ModifierKeys.Shift;
				case "command": return ModifierKeys.Windows;
				default:        return ModifierKeys.None;
			}
		}


		public static System.Windows.Forms.Keys ToWinFormsKeys(this Key key, bool withModifiers)
		{
			// VirtualKeyFromKey returns the Win32 virtual-key code, which WinForms Keys uses for
			// its key-code bits; Key.A gives 65, which is Keys.A.
			var wk = (System.Windows.Forms.Keys)System.Windows.Input.KeyInterop.VirtualKeyFromKey(key);
			if (withModifiers)
			{
				// Modifiers come from XPConfig.GetModifiers, not from the key argument, and are
				// OR'd into the high flag bits; the Windows modifier is not added.
				var mods = QuaneniaSoftware.Windows.XPConfig.GetModifiers();
				if (mods.HasFlag(ModifierKeys.Control)) wk |= System.Windows.Forms.Keys.Control;
				if (mods.HasFlag(ModifierKeys.Shift)) wk |= System.Windows.Forms.Keys.Shift;
				if (mods.HasFlag(ModifierKeys.Alt)) wk |= System.Windows.Forms.Keys.Alt;
			}

			return wk;
		}
	}
}
