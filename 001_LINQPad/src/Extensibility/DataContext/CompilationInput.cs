namespace LINQPad.Extensibility.DataContext;

/// <summary>
/// C# source to compile into a data-context assembly (see DataContextDriver.CompileSource).
/// </summary>
public class CompilationInput
{
	public string[] SourceCode { get; set; }
	public string[] FilePathsToReference { get; set; }
	public string OutputPath { get; set; }
}

/// <summary>
/// The result of compiling a <see cref="CompilationInput"/>.
/// </summary>
public class CompilationOutput
{
	public bool Successful { get; set; }
	public string[] Errors { get; set; } = [];
	public string[] Warnings { get; set; } = [];
	public string SourceCodeAroundFirstError { get; set; }
	public string[] References { get; set; }

	public override string ToString() => string.Join(GlobalConstants.NewLine, Errors) +
		(SourceCodeAroundFirstError == null ? "" : GlobalConstants.NewLine + SourceCodeAroundFirstError);
}
