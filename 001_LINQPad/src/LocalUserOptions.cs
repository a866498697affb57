namespace LINQPad;

/// <summary>Options of this machine's user (from the environment until the options dialog sets them).</summary>
internal class LocalUserOptions
{
	public static LocalUserOptions Instance { get; } = new ();

	/// <summary>The lowest / highest Copilot CLI version to use, or null for the one the SDK asks for.</summary>
	public string CopilotCliMinVersion { get; set; } = Environment.GetEnvironmentVariable ("LINQPAD_COPILOT_CLI_MIN");
	public string CopilotCliMaxVersion { get; set; } = Environment.GetEnvironmentVariable ("LINQPAD_COPILOT_CLI_MAX");
	/// <summary>The npm registry to download the Copilot tools from, or null for npm's settings.</summary>
	public string CopilotNpmRegistry { get; set; } = Environment.GetEnvironmentVariable ("LINQPAD_COPILOT_NPM_REGISTRY");

	/// <summary>Zoom of the whole UI in percent; null for 100.</summary>
	public int? GlobalZoomPercent { get; set; }
	public int GlobalZoomPercentActual => GlobalZoomPercent ?? 100;

	/// <summary>Editor font size in points; null for the default of 10.</summary>
	public double? EditorFontSize { get; set; }
	public double EditorFontSizeActual => EditorFontSize ?? 10;

	/// <summary>Editor font weight (a WPF FontWeight name); null for Normal.</summary>
	public string EditorFontWeight { get; set; }
	public string EditorFontWeightActual => string.IsNullOrWhiteSpace (EditorFontWeight) ? "Normal" : EditorFontWeight;

	/// <summary>Follow the operating system's light/dark setting (else UseDarkTheme decides).</summary>
	public bool UseSystemTheme { get; set; }
	public bool UseDarkTheme { get; set; }

	/// <summary>Darkest gray of the dark theme (0-255); null for the default of 20.</summary>
	public int? DarkThemeBlackPoint { get; set; }
	public int DarkThemeBlackPointActual => DarkThemeBlackPoint ?? 20;

	public bool DisableMica { get; set; }
	public bool EnlargeAllFonts { get; set; }

	/// <summary>Wheel scrolling without the platform's natural (reversed) direction; null for the platform's default (on off Mac).</summary>
	public bool? EnableConventionalMouseScrolling { get; set; }
	public bool EnableConventionalMouseScrollingActual => EnableConventionalMouseScrolling ?? !GlobalConstants.IsMac;

	/// <summary>On macOS, the Control / Option key acts as Windows' Control for the editing commands (copy, undo …).</summary>
	public bool MapControlKeyToWindowsCommands { get; set; }
	public bool MapOptionKeyToWindowsCommands { get; set; }
}
