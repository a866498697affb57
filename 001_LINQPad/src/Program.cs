namespace LINQPad;

/// <summary>
/// Facts about the running program.
/// </summary>
static class Program
{
	/// <summary>True in the GUI process (set by RuntimeLoader.Start), false in a query process.</summary>
	public static bool InUI { get; set; }

	/// <summary>An error that a command or event handler didn't catch: the host reports it (AppHost.Fault logs it; a GUI also shows it).</summary>
	public static void HandleException (Exception ex)
	{
		if (AppHost.Instance is { } host) host.Fault (ex); else Log.Write (ex, "Fault");
	}

	/// <summary>True when Windows is set to dark mode for apps (HKCU …\Themes\Personalize, AppsUseLightTheme = 0); false elsewhere.</summary>
	public static bool IsSystemDarkThemeEnabled()
	{
		if (!OperatingSystem.IsWindows()) return false;
		using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
		return key?.GetValue("AppsUseLightTheme") is int value && value == 0;
	}
}
