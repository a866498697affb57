namespace LINQPad.Patcher;

/// <summary>
/// The result of applying a patch (a unified diff) to a text: one file per file that the diff names (a diff
/// without file headers gives one file, whose Key is "").
/// </summary>
public class PatchOutput
{
	public readonly PatchOutputFile[] Files;

	public PatchOutput (params PatchOutputFile[] files) => Files = files ?? [];

	public override string ToString () => string.Join ("\n", Files.Select (f => f.ToString()));
}

/// <summary>
/// A patched file: the edits that the hunks became (line indexes into InputFullText), the text before and after,
/// the greatest fuzz that a hunk needed to match, and the hunks that could not be applied.
/// </summary>
public record PatchOutputFile (string Key, int Fuzz, Edit[] Edits, string InputSelectedText, string InputFullText, string OutputFullText,
	PatchError[] Errors)
{
	public override string ToString () =>
		$"{(Key is { Length: > 0 } ? Key + ": " : "")}{Edits.Length} edit(s), {Errors.Length} error(s), fuzz {Fuzz}";
}

/// <summary>
/// One change: at LineIndex (of the input), DeleteLines are removed and InsertLines put in their place. Fuzz tells
/// how loosely its hunk matched (0: exactly).
/// </summary>
public record Edit (int LineIndex, string[] DeleteLines, string[] InsertLines, int Fuzz = 0);

/// <summary>A hunk that could not be applied, with a note (YAML) that tells how it might be mended.</summary>
public record PatchError (PatchErrorType Type, Hunk FailedMatch, string SuggestedFixYaml);

public enum PatchErrorType
{
	/// <summary>The diff holds no hunk.</summary>
	NoHunks,
	/// <summary>The lines that a hunk removes or keeps are not in the text.</summary>
	HunkNotFound,
	/// <summary>A hunk matches only where an earlier hunk already changed the text.</summary>
	OverlappingHunk
}

/// <summary>A hunk of a diff: its lines (each with its ' ', '-' or '+' prefix) and where it stands in the diff.</summary>
public class Hunk
{
	/// <summary>The lines of the diff that the hunk spans (its @@ header included, when it has one).</summary>
	public LineSpan DiffLocation { get; set; }
	/// <summary>The first line (0-based) that the header names in the original text, if it names one.</summary>
	public int? HeaderLine { get; init; }
	public List<string> Lines { get; } = new();

	public string[] OldLines => Lines.Where (l => l[0] != '+').Select (l => l[1..]).ToArray();

	public override string ToString () => string.Join ("\n", Lines);
}

public readonly record struct LineSpan (int StartLine, int LineCount);
