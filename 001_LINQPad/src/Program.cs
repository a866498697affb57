namespace LINQPad;

/// <summary>
/// Facts about the running program.
/// </summary>
static class Program
{
	/// <summary>True in the GUI process (set by RuntimeLoader.Start), false in a query process.</summary>
	public static bool InUI { get; set; }

	/// <summary>Shows an error to the user (the GUI sets it to its error window).</summary>
	public static Action<Exception> ShowException { get; set; }

	/// <summary>An error that a command or event handler didn't catch: logged, and shown when the GUI shows errors.</summary>
	public static void HandleException (Exception ex)
	{
		Log.Write (ex, "Unhandled");
		ShowException?.Invoke (ex);
	}

	/// <summary>True when Windows is set to dark mode for apps (HKCU …\Themes\Personalize, AppsUseLightTheme = 0); false elsewhere.</summary>
	public static bool IsSystemDarkThemeEnabled()
	{
		if (!OperatingSystem.IsWindows()) return false;
		using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
		return key?.GetValue("AppsUseLightTheme") is int value && value == 0;
	}
}
