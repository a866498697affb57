/*
 * A two-key gesture. Matches advances through Gestures one key press at a time and marks each
 * matched press handled. It returns true only when the final key matches within Timeout of the
 * previous press. Gestures waiting for their next key sit in the shared static _pending set, which
 * HasKeyPending reads and a completed chord clears. On Mac, user options let Control or Option
 * presses stand in for Windows- or Control-modified gestures.
 */
using QuaneniaSoftware.Windows;
using QuaneniaSoftware.Windows.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace LINQPad.UI
{
	class ChordGesture : InputGesture
	{
		/// <summary>
		/// Milliseconds allowed between the two key presses.
		/// </summary>
		const int Timeout = 1500;

		static bool MapControlKeyToWindowsCommands
			=> GlobalConstants.IsMac && LocalUserOptions.Instance.MapControlKeyToWindowsCommands;

		static bool MapOptionKeyToWindowsCommands
			=> GlobalConstants.IsMac && LocalUserOptions.Instance.MapOptionKeyToWindowsCommands;

		public readonly KeyGesture[] Gestures;

		DateTime _expiry;
		InputEventArgs _lastInputEventArgs;
		bool _lastMatch;
		int _keyIndex;

		static HashSet<ChordGesture> _pending = new HashSet<ChordGesture>();

		static async void ClearPending()
		{
			// Runs after a short delay, then moves every pending expiry into the past, so each of
			// those gestures restarts from its first key on its next press.
			await Task.Delay (10);

			foreach (var item in _pending)
				item._expiry = DateTime.MinValue;

			_pending.Clear();
		}

		/// <summary>
		/// True while any gesture is waiting for its next key and hasn't timed out; once all have
		/// expired the set is emptied.
		/// </summary>
		public static bool HasKeyPending()
		{
			var now = DateTime.UtcNow;
			var result = _pending.Any (k => k._expiry > now);

			if (!result && _pending.Count > 0)
				_pending.Clear();

			return result;
		}

		public ChordGesture (ModifierKeys modifiers, Key first, Key second)
			: this (
				new KeyGesture (first,  modifiers),
				new KeyGesture (second, modifiers))
		{	
		}
		
		ChordGesture (params KeyGesture[] keys)
		{
			Gestures = keys;
		}

		public override bool Matches (object targetElement, InputEventArgs inputEventArgs)
		{
			if (inputEventArgs is not KeyEventArgs keyArgs)
				return false;

			var modifiers = XPConfig.GetModifiers();

			var key = keyArgs.RealKey();

			if (key.IsModifier())
				return false;

			// Timed out while waiting for the second key, so the chord restarts at the first key.
			if (DateTime.UtcNow >= _expiry && _keyIndex > 0)
			{
				_pending.Remove (this);
				_keyIndex = 0;
			}

			// The timeout window is renewed on every non-modifier key event, matching or not.
			_expiry = DateTime.UtcNow + TimeSpan.FromMilliseconds (Timeout);

			// A repeat call with the same event object returns the earlier result without
			// advancing _keyIndex a second time.
			if (ReferenceEquals (inputEventArgs, _lastInputEventArgs))
				return _lastMatch;

			_lastInputEventArgs = inputEventArgs;
			_lastMatch = false;

			if (keyArgs.IsRepeat)
				return false;

			// Only the first key has to be a potential hot key; the second can be a plain key.
			if (_keyIndex != 1 && !key.IsPotentialHotKey (modifiers))
				return false;

			var match = Gestures[_keyIndex].Matches (targetElement, inputEventArgs);

			if (!match && key == Gestures[_keyIndex].Key)
			{
				bool ctrlKeyConversion =
					MapControlKeyToWindowsCommands && 
					modifiers == ModifierKeys.Control &&
					Gestures[_keyIndex].Modifiers == ModifierKeys.Windows;

				bool cmdKeyConversion =
					MapOptionKeyToWindowsCommands && 
					modifiers == ModifierKeys.Alt &&
					Gestures[_keyIndex].Modifiers is ModifierKeys.Control or ModifierKeys.Windows;

				// Also accepts the second key with no modifiers at all, e.g. for (Control, K, D)
				// the sequence Ctrl+K then plain D matches.
				if (ctrlKeyConversion || cmdKeyConversion || _keyIndex == 1 && modifiers == ModifierKeys.None)
					match = true;
			}

			if (!match)
			{
				if (_keyIndex > 0)
				{
					_keyIndex = 0;
					_pending.Remove (this);
				}

				return _lastMatch = false;
			}

			keyArgs.Handled = true;

			if (++_keyIndex >= Gestures.Length)
			{
				_keyIndex = 0;
				
				ClearPending();

				return _lastMatch = true;
			}

			_pending.Add (this);

			return _lastMatch = false;
		}

		public string GetDisplayString ()
		{
			if (GlobalConstants.IsMac)
				return string.Join (" ", Gestures.Select (g => g.GetDisplayString ()));
			
			// Shows the first gesture in full and only the keys of later ones after commas; on Mac
			// every gesture is shown in full, separated by spaces.
			return Gestures[0].GetDisplayString () + string.Concat (Gestures.Skip (1).Select (g => ", " + g.Key.GetDisplayString (true)));
		}
	}
}
