namespace LINQPad;

/// <summary>
/// Facts about the running program.
/// </summary>
static class Program
{
	/// <summary>True in the GUI process (set by RuntimeLoader.Start), false in a query process.</summary>
	public static bool InUI { get; set; }
}
