namespace LINQPad.UI;

/// <summary>
/// Limits past which the editor leaves out features whose cost grows with the size of the query's text.
/// </summary>
static class PerfLimits
{
	/// <summary>Code-fix bulbs and other diagnostic features are off for a text longer than this.</summary>
	public static readonly int DiagnosticFeaturesMaxLength = 1_000_000;

	/// <summary>Whether code-fix and refactoring suggestions (the smart tag) are off.</summary>
	public static bool DisableCodeFixSuggestions;
}
