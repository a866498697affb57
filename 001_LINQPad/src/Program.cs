namespace LINQPad;

/// <summary>
/// Facts about the running program.
/// </summary>
static class Program
{
	/// <summary>True in the GUI process (set by RuntimeLoader.Start), false in a query process.</summary>
	public static bool InUI { get; set; }

	/// <summary>True when Windows is set to dark mode for apps (HKCU …\Themes\Personalize, AppsUseLightTheme = 0); false elsewhere.</summary>
	public static bool IsSystemDarkThemeEnabled()
	{
		if (!OperatingSystem.IsWindows()) return false;
		using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
		return key?.GetValue("AppsUseLightTheme") is int value && value == 0;
	}
}
