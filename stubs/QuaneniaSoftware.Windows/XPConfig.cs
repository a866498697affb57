// Stands in for the suite's cross-platform configuration class QuaneniaSoftware.Windows.XPConfig: only
// GetModifiers, the hook that reads the keyboard modifiers currently held down.
using System;
using System.Windows.Input;

namespace QuaneniaSoftware.Windows
{
	public static class XPConfig
	{
		/// <summary>Reads the modifier keys now down; a host may replace it (e.g. to map keys on another platform).</summary>
		public static Func<ModifierKeys> GetModifiers { get; set; } = () => Keyboard.Modifiers;
	}
}
