namespace LINQPad.UI;

/// <summary>
/// Helps vi users remap CAPS LOCK (Windows only): writes two registry files to a folder, one that maps CAPS LOCK to
/// Escape through the keyboard's scan-code map and one that removes the map. The user merges one and restarts.
/// </summary>
static class CapsLockRemapper
{
	public static string Folder => Path.Combine (Path.GetTempPath(), "LINQPad", "CapsLockRemapper");

	const string KeyboardLayoutKey = @"[HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Keyboard Layout]";

	/// <summary>Writes the two registry files into Folder.</summary>
	public static void Extract()
	{
		Directory.CreateDirectory (Folder);
		// The scan-code map: version and flags (8 zero bytes), 2 entries (one mapping and the terminator), then the
		// mapping as (new scan code, old scan code): Escape (0x01) for CAPS LOCK (0x3A).
		File.WriteAllText (Path.Combine (Folder, "Map CapsLock to Escape.reg"),
			"Windows Registry Editor Version 5.00\r\n\r\n" + KeyboardLayoutKey + "\r\n" +
			"\"Scancode Map\"=hex:00,00,00,00,00,00,00,00,02,00,00,00,01,00,3a,00,00,00,00,00\r\n");
		File.WriteAllText (Path.Combine (Folder, "Restore CapsLock.reg"),
			"Windows Registry Editor Version 5.00\r\n\r\n" + KeyboardLayoutKey + "\r\n\"Scancode Map\"=-\r\n");
	}

	public static void OpenFolder() =>
		System.Diagnostics.Process.Start (new System.Diagnostics.ProcessStartInfo (Folder) { UseShellExecute = true });
}
