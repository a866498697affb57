namespace LINQPad
{
	static class Settings
	{
		public const string VersionString = "7.7.15";
		/// <summary>
		/// Must equal the first number of VersionString above.
		/// </summary>
		public const int MajorVersion = 7;
		/// <summary>Where error reports go: a text file that names the address to post them to (LINQPAD_ERROR_REPORT_URI overrides it).</summary>
		public static string ErrorReportAddress { get; set; } = Environment.GetEnvironmentVariable ("LINQPAD_ERROR_REPORT_URI") ?? "https://feedback.example/feedbackuri.txt";

		/// <summary>The program's temp folder, shared by all its versions.</summary>
		public static string TempFolderBase => Path.Combine (Path.GetTempPath(), "LINQPad" + MajorVersion);
		/// <summary>This process's temp folder (compiled queries, decompiler copies).</summary>
		public static string TempFolder => Path.Combine (TempFolderBase, "_" + Environment.ProcessId);
		/// <summary>True once the program has started to close.</summary>
		public static bool IsShuttingDown { get; set; }
		/// <summary>The Copilot CLI version that the Copilot SDK package asks for (set when Copilot loads).</summary>
		public static string CopilotResolvedCliVersion { get; set; }
		/// <summary>The DPI scale (1.0 = 96 dpi) that a window last reported (for error reports).</summary>
		public static double LastDpi { get; set; } = 1;
		/// <summary>True when the program runs under Wine (whose ntdll exports wine_get_version).</summary>
		public static bool IsWine { get; } = OperatingSystem.IsWindows () && System.Runtime.InteropServices.NativeLibrary.TryLoad ("ntdll.dll", out var ntdll)
			&& System.Runtime.InteropServices.NativeLibrary.TryGetExport (ntdll, "wine_get_version", out _);
		/// <summary>True on Windows 11 (build 22000) and later.</summary>
		public static bool IsWin11Plus => OperatingSystem.IsWindowsVersionAtLeast (10, 0, 22000);
		/// <summary>True when queries run without a user (the host says so, e.g. the command-line runner).</summary>
		public static bool IsAutomated => AppHost.Instance?.IsAutomated == true;
		/// <summary>The program's version, as the About box and error reports show it.</summary>
		public static string VersionInfo => AppVersion.VersionString;
		/// <summary>The user takes beta updates (the About box and the update check say so).</summary>
		public static bool IsBetaUpdateStream { get; set; }
		/// <summary>The .NET version the program runs on, e.g. 10.0.12.</summary>
		public static string GetRunningNetCoreVersion () => Environment.Version.ToString ();
		/// <summary>The folder on a Windows Dev Drive that compilation output goes to; null while none is in use.</summary>
		public static string DevDriveTempFolder { get; set; }
		/// <summary>The program's data folder (connections, connection groups).</summary>
		public static string LINQPadDataFolder => SpecialFolders.UserDataLINQPad;
		/// <summary>The user's own style sheets for results, in the light and dark themes (in the settings folder).</summary>
		public static string CustomStyleSheetLocationLight => Path.Combine (LocalUserOptions.Instance.GetSettingsFolder (), "StyleSheetLight.css");
		public static string CustomStyleSheetLocationDark => Path.Combine (LocalUserOptions.Instance.GetSettingsFolder (), "StyleSheetDark.css");
	}
}
