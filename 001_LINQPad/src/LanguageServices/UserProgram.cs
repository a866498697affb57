namespace LINQPad.LanguageServices;

/// <summary>
/// A query as a program of one language: it parses (giving diagnostics) and emits an assembly.
/// </summary>
public abstract class UserProgram
{
	public readonly ProgramInput Input;

	protected UserProgram (ProgramInput input) => Input = input;

	/// <summary>Parses (and binds) the program and returns the errors and warnings.</summary>
	public abstract Task<SourceDiagnostic[]> ParseAsync (CancellationToken cancelToken);

	/// <summary>Compiles the program to outputPath (with a .pdb beside it) and returns the errors and warnings.</summary>
	public abstract Task<SourceDiagnostic[]> EmitAsync (string outputPath, CancellationToken cancelToken);

	/// <summary>True once the semantic data (types and symbols) is at hand without waiting.</summary>
	public virtual bool IsSemanticDataReady => false;

	public abstract string SourceFileExtension { get; }

	/// <summary>
	/// Where VB and F# give the query's source: the query's file name in a folder named after the assembly, so that
	/// diagnostics and stack frames point at the query.
	/// </summary>
	public string QuerySourcePath => Path.Combine (Path.ChangeExtension (Input.AssemblyPath, null), ProgramLocation.ActiveQueryFileName + SourceFileExtension);

	/// <summary>The keyword that imports a namespace.</summary>
	public virtual string ImportKeyword => "using";

	public abstract string[] GetKeywords ();
	public abstract string[] GetContextualKeywords ();
}
