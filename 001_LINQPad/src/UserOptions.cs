namespace LINQPad;

/// <summary>Options of the user that apply on every machine (set by the options dialog).</summary>
internal class UserOptions
{
	public static UserOptions Instance { get; } = new ();

	/// <summary>Windows expose their controls to UI automation (screen readers, test tools).</summary>
	public bool EnableUIAutomation { get; set; } = true;

	/// <summary>Lists of recently used names (MRU) are kept in memory only, not written to disk.</summary>
	public bool NoMRUs { get; set; }
}
