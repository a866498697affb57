namespace LINQPad;

/// <summary>
/// Options of the user that apply on every machine (set by the options dialog), kept in RoamingUserOptions.xml in
/// the settings folder (LocalUserOptions.GetSettingsFolder). The dialog's check boxes store whether a setting differs
/// from the box's default, so a bool that was never set means "the default".
/// </summary>
internal class UserOptions : SerializableOptions
{
	public static UserOptions Instance { get; } = Load<UserOptions> ();

	protected override string FilePath => Path.Combine (LocalUserOptions.Instance.GetSettingsFolder (), "RoamingUserOptions.xml");

	public enum MemberOrderModes { Ordinal, Alphabetical, AlphabeticalForExternalTypes }

	/// <summary>Windows expose their controls to UI automation (screen readers, test tools).</summary>
	public bool EnableUIAutomation;

	/// <summary>Lists of recently used names (MRU) are kept in memory only, not written to disk.</summary>
	public bool NoMRUs;
	/// <summary>Numbers in results show in the invariant culture (no local thousands and decimal separators).</summary>
	public bool UseInvariantFormatWithNumbers;

	/// <summary>Most rows that a grid reads from a query; null for no limit.</summary>
	public int? MaxQueryRowsForGrid;
	/// <summary>Most rows that rich-text (HTML) results show; null for the default of 1000.</summary>
	public int? MaxQueryRows;
	/// <summary>Widest column (in characters) of a list in the results; null for no limit.</summary>
	public uint? MaxColumnWidthInLists;
	public int ActualMaxQueryRows => MaxQueryRows ?? 1000;
	public int ActualMaxQueryRowsForGrid => MaxQueryRowsForGrid ?? 25_000_000;

	/// <summary>Tabs drawn flat (as the system draws them) rather than in the program's own style on Windows 11.</summary>
	public bool FlatTabs;

	// Results
	public bool ResultsInGrids, UseProportionalFontForDataOutsideTables, UseFixedFontForDataInsideTables, AutoGenDumpHeading, DisableRepeatingColumnHeaders;
	public MemberOrderModes MemberOrderMode;

	// Number and date formats of the results: null or "" for the culture's default.
	public bool UseGroupSeparatorsWithIntegrals, UseCustomFormatWithIntegrals, UseGroupSeparatorsWithReals, UseCustomFormatWithReals;
	public string NumericFormatStringForIntegrals, NumericFormatStringForReals;
	public string DateTimeFormatString, DateTimeOffsetFormatString, DateOnlyFormatString, TimeOnlyFormatString;
	public bool IsDateTimeUsingYMD => DateTimeFormatString == "yyyy-MM-dd HH:mm:ss";

	/// <summary>The format of integers: N0 with group separators, else the custom format ("" for the default).</summary>
	public static string GetIntegralFormatString (bool useGroupSeparators, string customFormat) => useGroupSeparators ? "N0" : customFormat ?? "";
	/// <summary>The format of reals: group separators with all significant decimals, else the custom format ("" for the default).</summary>
	public static string GetRealFormatString (bool useGroupSeparators, string customFormat) => useGroupSeparators ? "#,##0.###################################" : customFormat ?? "";

	// Editor
	public bool NoAutocompleteOnEnter, NoAutocompleteOnSpace, NoAutocompleteOnSymbol, PassiveAutocompletion, DisableLambdaSnippets, DisableAutoBraceMethods;
	public bool ConvertTabsToSpaces, EnableWordWrap, HideModifiedCircle;
	/// <summary>Typed before a word, it asks for completions from all namespaces.</summary>
	public char PowerTickCharacter = '`';
	/// <summary>Null for the default of 4.</summary>
	public byte? TabSize;
	public int TabSizeActual => TabSize ?? 4;
	public bool ViEnabled, ViStartInInsertMode, ViEscapeWithKJ, ViCaptureCtrlF, ViAutoVisualMode;

	// Files
	public bool AlwaysShelveOnExit, NeverShelveOnExit, IgnoreExternallyModifiedFiles, AutoReloadExternallyModifiedFiles, ProhibitReadOnlyOverwrite;
	public bool AutoSaveFilesToggleSwitch, DoubleClickToOpenMyScripts, OpenMyScriptsInNewTab;

	// Scripts
	/// <summary>Scripts compile without optimizations at the start (the status bar's Optimize switch starts off).</summary>
	public bool DisableOptimizationByDefault;

	// Debugger, NuGet, start
	public bool BreakWhenExceptionUnhandled, BreakWhenExceptionThrown, DontShowStartupLatencyMessage;
	/// <summary>Package IDs whose vulnerability warnings are not shown.</summary>
	public string NuGetVulnerabilityExclusions;

	/// <summary>
	/// Reads the options again from the settings folder, then takes up the options that the program hands to a query
	/// process in its environment (LINQPAD_INVARIANT_NUMBERS=0/1, LINQPAD_MAX_GRID_ROWS=n, or empty for no limit), so
	/// that a change in the options dialog applies to the next grid. Options that the environment doesn't name keep
	/// the file's values.
	/// </summary>
	public static void Refresh ()
	{
		Instance.Read ();
		if (Environment.GetEnvironmentVariable ("LINQPAD_INVARIANT_NUMBERS") is string invariant)
			Instance.UseInvariantFormatWithNumbers = invariant == "1";
		if (Environment.GetEnvironmentVariable ("LINQPAD_MAX_GRID_ROWS") is string maxRows)
			Instance.MaxQueryRowsForGrid = int.TryParse (maxRows, out int max) && max >= 0 ? max : null;
	}
}
