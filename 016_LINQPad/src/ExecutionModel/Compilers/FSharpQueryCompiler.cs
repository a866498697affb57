/*
 * Turns an F# query into a program: "open" lines for the query's namespaces, then the query's text
 * (an expression's value is dumped), compiled as an executable whose entry point is the query's
 * top-level code. It's compiled in process by FSharp.Compiler.Service (see
 * FSharpProgram).
 */
using System.Text;
using LINQPad.LanguageServices;

namespace LINQPad.ExecutionModel;

public class FSharpQueryCompiler : QueryCompiler
{
	readonly FSharpQueryCompiler _lastCompiler;
	FSharpProgram _lastProgram;

	public FSharpQueryCompiler (QueryCore query, DataContextInfo dcInfo, FSharpQueryCompiler lastCompiler, QueryCompilationOptions options)
		: base (query, dcInfo, options)
	{
		_lastCompiler = lastCompiler;
	}

	/// <summary>
	/// The query's references, with the FSharp.Core that the compiler was built with when the query brings none: the query
	/// process loads the query's assemblies from these.
	/// </summary>
	public override string[] GetReferences ()
	{
		var refs = base.GetReferences();
		return refs.Any (r => Path.GetFileNameWithoutExtension (r).Equals ("FSharp.Core", StringComparison.OrdinalIgnoreCase)) ? refs : [FSharpUtil.RuntimePathForInternalCompiler, .. refs];
	}

	protected override UserProgram CreateProgram ()
	{
		const string nl = "\r\n";
		var header = new StringBuilder();
		foreach (var ns in ImportedNamespaces.Append ("LINQPad").Distinct())
			header.Append ("open ").Append (ns).Append (nl);

		if (Query.QueryKind == ScriptLanguage.FSharpExpression) header.Append ("LINQPad.Extensions.Dump (").Append (nl);
		string source = Query.QueryKind == ScriptLanguage.FSharpExpression
			? Query.Source.TrimEnd() + nl + ") |> ignore"
			: Query.Source;
		string headerText = header.ToString();

		var input = new ProgramInput
		{
			AssemblyPath = NewAssemblyPath(),
			Source = headerText + source,
			References = GetReferences(),
			RuntimeVersion = Query.FrameworkResolver.MajorMinorString,
			Optimize = Options.Optimize ?? false,
			// The query's top-level code runs as the program's entry point (a library would need a module declaration).
			IsExe = true,
			EditorStartLine = headerText.Count (c => c == '\n'),
		};
		var last = _lastCompiler?._lastProgram;
		return _lastProgram = new FSharpProgram (input, last, last?.LastCompiledAssemblyRefNames, isInteractive: false);
	}
}
