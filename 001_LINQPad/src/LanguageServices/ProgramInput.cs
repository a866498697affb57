namespace LINQPad.LanguageServices;

/// <summary>
/// What a language service compiles: the full program text (the query wrapped as its language needs),
/// the references, the target and the code-generation switches.
/// </summary>
public class ProgramInput
{
	/// <summary>Where the assembly goes; the language services also derive their source file names from it.</summary>
	public string AssemblyPath { get; set; }
	public string Source { get; set; } = "";
	/// <summary>Further source files compiled with Source (e.g. the types of #load-ed scripts): their path (used in diagnostics) and text.</summary>
	public (string FilePath, string Source)[] AdditionalSources { get; set; } = [];
	public IEnumerable<string> References { get; set; } = [];
	/// <summary>The .NET version as major.minor, e.g. "10.0".</summary>
	public string RuntimeVersion { get; set; }
	public bool IsExe { get; set; }
	public bool Optimize { get; set; }
	public bool CheckOverflow { get; set; }
	public bool StrictVBMode { get; set; }
	public bool X86 { get; set; }
	/// <summary>The zero-based line of Source on which the user's own text starts (the lines before it are generated).</summary>
	public int EditorStartLine { get; set; }
	/// <summary>The number of columns that the generated wrapper indents the user's text by.</summary>
	public int IndentationOffset { get; set; }
}
