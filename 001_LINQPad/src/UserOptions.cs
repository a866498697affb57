namespace LINQPad;

/// <summary>Options of the user that apply on every machine (set by the options dialog).</summary>
internal class UserOptions
{
	public static UserOptions Instance { get; } = new ();

	/// <summary>Windows expose their controls to UI automation (screen readers, test tools).</summary>
	public bool EnableUIAutomation { get; set; } = true;

	/// <summary>Lists of recently used names (MRU) are kept in memory only, not written to disk.</summary>
	public bool NoMRUs { get; set; }
	/// <summary>Numbers in results show in the invariant culture (no local thousands and decimal separators).</summary>
	public bool UseInvariantFormatWithNumbers { get; set; }

	/// <summary>Most rows that a grid reads from a query; null for no limit.</summary>
	public int? MaxQueryRowsForGrid { get; set; }

	/// <summary>Tabs drawn flat (as the system draws them) rather than in the program's own style on Windows 11.</summary>
	public bool FlatTabs { get; set; }

	/// <summary>
	/// Takes up the options that the program hands to a query process in its environment (LINQPAD_INVARIANT_NUMBERS=0/1,
	/// LINQPAD_MAX_GRID_ROWS=n, or empty for no limit), so that a change in the options dialog applies to the next grid.
	/// Options that the environment doesn't name keep their values.
	/// </summary>
	public static void Refresh ()
	{
		if (Environment.GetEnvironmentVariable ("LINQPAD_INVARIANT_NUMBERS") is string invariant)
			Instance.UseInvariantFormatWithNumbers = invariant == "1";
		if (Environment.GetEnvironmentVariable ("LINQPAD_MAX_GRID_ROWS") is string maxRows)
			Instance.MaxQueryRowsForGrid = int.TryParse (maxRows, out int max) && max >= 0 ? max : null;
	}
}
