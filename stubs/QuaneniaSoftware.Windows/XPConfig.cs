// Stands in for the suite's cross-platform configuration class QuaneniaSoftware.Windows.XPConfig: the hook that reads
// the keyboard modifiers now held down, the modifier of accelerator keys on this platform, and the factor that turns
// a macOS wheel delta into pixels.
using System;
using System.Windows.Input;

namespace QuaneniaSoftware.Windows
{
	public static class XPConfig
	{
		/// <summary>Reads the modifier keys now down; a host may replace it (e.g. to map keys on another platform).</summary>
		public static Func<ModifierKeys> GetModifiers { get; set; } = () => Keyboard.Modifiers;

		/// <summary>Control, or on macOS Command (which WPF reports as the Windows key).</summary>
		public static ModifierKeys AcceleratorModifiers => OperatingSystem.IsMacOS () ? ModifierKeys.Windows : ModifierKeys.Control;

		/// <summary>The pixels scrolled per unit of mouse-wheel delta on macOS.</summary>
		public static double MacWheelScrollFactorY { get; set; } = 1;
	}
}
