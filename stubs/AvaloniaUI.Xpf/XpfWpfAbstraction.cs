// Stands in for Avalonia XPF's AvaloniaUI.Xpf.WpfAbstractions: the bridge from a WPF window to the Avalonia window that
// hosts it when WPF runs on Avalonia (on macOS), and the ways XPF can read the modifier keys there. Here WPF runs on
// its own: no WPF window has an Avalonia window behind it.
namespace AvaloniaUI.Xpf.WpfAbstractions
{
	public static class XpfWpfAbstraction
	{
		/// <summary>The Avalonia window hosting the WPF window; null, as no window is hosted by Avalonia here.</summary>
		public static Avalonia.Controls.Window GetAvaloniaWindowForWindow (System.Windows.Window window) => null;
	}

	/// <summary>Where the modifier-key state is read from on macOS (the host's setting, 1 to 3).</summary>
	public enum MacOSModifierKeyHandlingMode
	{
		/// <summary>The keyboard state of the session (all event sources combined).</summary>
		CombinedSessionState = 1,
		/// <summary>The state of the keyboard hardware as the HID system reports it.</summary>
		HIDSystemState = 2,
		/// <summary>The keys as the hardware has them, with no remapping of Control, Option and Command.</summary>
		ActualHardware = 3
	}
}
