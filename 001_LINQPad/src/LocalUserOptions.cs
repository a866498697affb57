namespace LINQPad;

/// <summary>
/// Options of this machine's user, kept in LocalUserOptions.xml in the local data folder (it also says where the
/// settings folder is, which holds the other option files).
/// </summary>
internal class LocalUserOptions : SerializableOptions
{
	public static LocalUserOptions Instance { get; } = Load<LocalUserOptions> ();

	protected override string FilePath => Path.Combine (SpecialFolders.LocalUserDataLINQPad, "LocalUserOptions.xml");

	/// <summary>The settings folder that the user chose, or null for the default (or the data folder, see below).</summary>
	public string SettingsFolder;
	/// <summary>Keep the settings in the program's data folder (SpecialFolders.UserDataLINQPad).</summary>
	public bool UseAppDataFolderForSettings;
	/// <summary>The snippets and plug-ins folders that the user chose, or null for the defaults.</summary>
	public string CustomSnippetsFolder, PluginsFolder;

	public static string GetDefaultSettingsFolder () => GetDocumentsFolder ("LINQPad Settings", "Settings");
	public static string GetDefaultPluginsFolder () => GetDocumentsFolder ("LINQPad Plugins", "Plugins");

	/// <summary>Documents\LINQPad X on Windows, ~/LINQPad/Y elsewhere.</summary>
	static string GetDocumentsFolder (string windowsName, string unixName) =>
		GlobalConstants.IsUnix ? Path.Combine (SpecialFolders.MyDocuments, "LINQPad", unixName) : Path.Combine (SpecialFolders.MyDocuments, windowsName);

	/// <summary>
	/// The folder that holds the option files: the chosen folder; else the data folder when so set or when the
	/// default folder doesn't exist; else the default folder.
	/// </summary>
	public string GetSettingsFolder (bool createIfNecessary = false)
	{
		var folder = !string.IsNullOrWhiteSpace (SettingsFolder) ? SettingsFolder
			: UseAppDataFolderForSettings || !Directory.Exists (GetDefaultSettingsFolder ()) ? SpecialFolders.UserDataLINQPad
			: GetDefaultSettingsFolder ();
		if (createIfNecessary) Directory.CreateDirectory (folder);
		return folder;
	}

	/// <summary>Files are saved as the user types.</summary>
	public bool AutoSaveFiles;
	public bool PresentationMode, UseMSIE, DisableSyntaxEditorLineClipping;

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
	/// <summary>On macOS, the Option key acts as the menus' accelerator key.</summary>
	public bool MapOptionKeyToAccelerators;
	/// <summary>On macOS, how modifier keys are read (1 to 3); 0 for the default.</summary>
	public int MacOSModifierKeyHandlingMode;
}
