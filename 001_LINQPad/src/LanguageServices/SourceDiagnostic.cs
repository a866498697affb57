namespace LINQPad.LanguageServices;

/// <summary>
/// An error or warning from compiling a query, with its location in the editor (if it has one).
/// </summary>
public class SourceDiagnostic
{
	public readonly ProgramLocation Location;
	public readonly bool IsWarning;
	public readonly string ID;
	public readonly bool IsBindingError, IsUnusedSymbol, IsSuggestion;
	public readonly string InvariantMessage, LocalizedMessage, CmdLineMessage;
	/// <summary>The compiler's own object (e.g. a Roslyn Diagnostic), or null.</summary>
	public readonly object Tag;

	public bool IsError => !IsWarning;

	/// <summary>A diagnostic without a location.</summary>
	public SourceDiagnostic (bool isWarning, string invariantMessage) :
		this (null, isWarning, null, false, false, false, () => invariantMessage) { }

	public SourceDiagnostic (ProgramLocation location, bool isWarning, string id, bool isBindingError, bool isUnusedSymbol, bool isSuggestion,
		Func<string> invariantMessage, Func<string> localizedMessage = null, Func<string> cmdLineMessage = null, object tag = null)
	{
		Location = location;
		IsWarning = isWarning;
		ID = id;
		IsBindingError = isBindingError;
		IsUnusedSymbol = isUnusedSymbol;
		IsSuggestion = isSuggestion;
		InvariantMessage = invariantMessage();
		// A missing localized message falls back to the invariant one, and a missing command-line message to the localized one.
		LocalizedMessage = localizedMessage == null ? InvariantMessage : localizedMessage();
		CmdLineMessage = cmdLineMessage == null ? LocalizedMessage : cmdLineMessage();
		Tag = tag;
	}

	public override string ToString () =>
		(Location == null || Location.Line < 0 ? "" : $"({Location.Line + 1},{Location.Column + 1}): ") +
		(IsWarning ? "warning" : "error") + (ID == null ? "" : " " + ID) + ": " + LocalizedMessage;
}

/// <summary>
/// A place in a query: zero-based line and column, relative to the editor. InActiveQuery is false when
/// the place lies in another file (a #load-ed script or My Extensions).
/// </summary>
public class ProgramLocation
{
	/// <summary>The file name (without extension) that the compilers give the query being edited.</summary>
	public const string ActiveQueryFileName = "LINQPadQuery";

	public readonly string FilePath;
	public readonly bool InActiveQuery;
	public readonly int Line, Column;
	public readonly int? Length;

	public ProgramLocation (string filePath, int line, int column, int? length = null)
	{
		FilePath = filePath;
		InActiveQuery = string.IsNullOrEmpty (filePath) || IsActiveQueryPath (filePath, true);
		Line = line;
		Column = column;
		Length = length;
	}

	public ProgramLocation (bool inActiveQuery, int line, int column, int? length = null)
	{
		InActiveQuery = inActiveQuery;
		Line = line;
		Column = column;
		Length = length;
	}

	/// <summary>
	/// True when the path is the one the compilers give the query being edited. With anyExtension,
	/// LINQPadQuery.cs / .fs / .vb all match; otherwise only the bare name does.
	/// </summary>
	public static bool IsActiveQueryPath (string path, bool anyExtension)
	{
		if (string.IsNullOrEmpty (path)) return false;
		var name = Path.GetFileName (path);
		return anyExtension
			? Path.GetFileNameWithoutExtension (name).Equals (ActiveQueryFileName, StringComparison.OrdinalIgnoreCase)
			: name.Equals (ActiveQueryFileName, StringComparison.OrdinalIgnoreCase);
	}

	public override string ToString () => $"{(InActiveQuery ? "" : FilePath + " ")}({Line + 1},{Column + 1})";
}
