namespace LINQPad.UI.AI;

/// <summary>
/// The sample libraries that the AI agent can research (embedded LINQPadSampleSummaries.xml for the program's API,
/// LINQPadUISampleSummaries.xml for its window): what the libraries that a model asked for hold.
/// </summary>
static class LINQPadSampleSummaryManager
{
	static readonly Lazy<XElement[]> _libraries = new (() => new[] { AIAgent.LibrarySummaries, AIAgent.UILibrarySummaries }
		.SelectMany (xml => XElement.Parse (xml).Elements ("Library")).ToArray());

	/// <summary>The requested libraries (names as the summaries give them, any case, / or \), with their samples; null when none is known.</summary>
	public static string GetInputForSampleLibs (IEnumerable<string> libraryNames)
	{
		static string Key (string name) => name.Trim().Replace ('\\', '/').ToLowerInvariant();
		var wanted = libraryNames.Select (Key).ToHashSet();
		var found = _libraries.Value.Where (l => wanted.Contains (Key ((string)l.Attribute ("Name")))).ToArray();
		return found.Length == 0 ? null : string.Join ("\n\n", found.Select (l => l.ToString()));
	}
}
