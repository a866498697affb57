namespace LINQPad;

/// <summary>
/// Switches of the query process that drivers read.
/// </summary>
public static class ExecutionEngine
{
	/// <summary>True when the SQL translation pane is showing, so drivers log the SQL they send.</summary>
	public static bool SqlTranslationsEnabled { get; set; }
}
