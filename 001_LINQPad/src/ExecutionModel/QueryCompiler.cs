using LINQPad.Extensibility.DataContext;
using LINQPad.LanguageServices;

namespace LINQPad.ExecutionModel;

/// <summary>
/// Turns a query into a program of its language (in LINQPad.Runtime.Compilation: CSharpQueryCompiler,
/// VBQueryCompiler, FSharpQueryCompiler), which parses to diagnostics and emits an assembly.
/// </summary>
public abstract class QueryCompiler
{
	public readonly QueryCore Query;
	public readonly DataContextInfo DataContextInfo;
	public readonly QueryCompilationOptions Options;
	UserProgram _program;

	/// <summary>The result of a parse: the program, and its errors and warnings.</summary>
	public record ParseResult (UserProgram Program, SourceDiagnostic[] Diagnostics)
	{
		public bool HasErrors => Diagnostics.Any (d => d.IsError);

		/// <summary>
		/// The kind that the text fits better when it fails to parse as a C# expression or statements: statements when an
		/// expression ends with a semicolon, an expression when statements end with neither a semicolon nor a brace that
		/// closes a block (a brace after which the compiler expects the semicolon, as of <c>select new { … }</c>).
		/// </summary>
		public ScriptLanguage? SuggestedLanguageChange { get; init; }
	}

	/// <summary>The result of a compile: the assembly written (when Successful), and the errors and warnings.</summary>
	public record CompileResult (string AssemblyPath, SourceDiagnostic[] Diagnostics)
	{
		public bool Successful => !Diagnostics.Any (d => d.IsError);
	}

	protected QueryCompiler (QueryCore query, DataContextInfo dcInfo, QueryCompilationOptions options)
	{
		Query = query;
		DataContextInfo = dcInfo;
		Options = options ?? new QueryCompilationOptions();
	}

	/// <summary>The program that the query becomes (made on first use).</summary>
	public UserProgram Program => _program ??= CreateProgram();

	protected abstract UserProgram CreateProgram ();

	/// <summary>The program's NuGet packages: the query's own (and in C# those of its #load-ed queries and My Extensions).</summary>
	public virtual NuGetPackageRef[] NuGetReferences => Query.NuGetReferences;

	/// <summary>The last parse's result (no program before the first parse).</summary>
	public ParseResult ParseResults { get; private set; } = new (null, []);

	public async Task<ParseResult> ParseAsync (CancellationToken cancelToken = default)
	{
		var program = Program;
		var diagnostics = await program.ParseAsync (cancelToken).CAF();
		var end = System.Text.RegularExpressions.Regex.Replace (Query.Source, @"(//[^\n]*|/\*.*?\*/|\s)+$", "", System.Text.RegularExpressions.RegexOptions.Singleline);
		var suggestion = !diagnostics.Any (d => d.IsError) || end.Length == 0 ? (ScriptLanguage?)null
			: Query.QueryKind == ScriptLanguage.Expression && end.EndsWith (';') ? ScriptLanguage.Statements
			: Query.QueryKind == ScriptLanguage.Statements && !end.EndsWith (';') && (!end.EndsWith ('}') || diagnostics.Any (d => d.ID == "CS1002"
				&& d.Location?.Line == end.Count (c => c == '\n') && d.Location.Column == end.Length - end.LastIndexOf ('\n') - 1)) ? ScriptLanguage.Expression
			: null;
		return ParseResults = new ParseResult (program, diagnostics) { SuggestedLanguageChange = suggestion };
	}

	/// <summary>Compiles the query to outputPath (a new file in the temp folder if null).</summary>
	public async Task<CompileResult> CompileAsync (string outputPath = null, CancellationToken cancelToken = default)
	{
		var program = Program;
		outputPath ??= program.Input.AssemblyPath;
		Directory.CreateDirectory (Path.GetDirectoryName (outputPath));
		var diagnostics = await program.EmitAsync (outputPath, cancelToken).CAF();
		return new CompileResult (outputPath, diagnostics);
	}

	/// <summary>
	/// The namespaces the query's code sees: the defaults, minus the removed ones (the query's and its connection
	/// driver's), plus the driver's, the data context's and the query's own.
	/// </summary>
	public virtual string[] ImportedNamespaces =>
		DefaultNamespaces (Query).Except (Query.NamespacesToRemove)
			.Except (Query.Repository?.Driver?.GetNamespacesToRemoveInternal (Query.Repository) ?? [])
			.Concat (Query.Repository?.Driver?.GetNamespacesToAddInternal (Query.Repository) ?? [])
			.Concat (DataContextInfo?.DataContextNamespace is { Length: > 0 } ns ? [ns] : [])
			.Concat (Query.AdditionalNamespaces).Distinct().ToArray();

	static readonly string[] _defaultNamespaces =
	[
		"System", "System.IO", "System.Text", "System.Text.RegularExpressions", "System.Diagnostics", "System.Threading",
		"System.Reflection", "System.Collections", "System.Collections.Generic", "System.Linq", "System.Linq.Expressions",
		"System.Data", "System.Xml", "System.Xml.Linq", "System.Net", "System.Dynamic", "System.Threading.Tasks", "System.Transactions"
	];

	/// <summary>The namespaces that every query imports (before the query's own additions and removals).</summary>
	public static string[] DefaultNamespaces (QueryCore query) => query.QueryKind.IsFSharp()
		? [.. _defaultNamespaces.Where (n => n != "System.Dynamic")]
		: _defaultNamespaces;

	/// <summary>
	/// The assemblies the query compiles against: the framework's reference assemblies (over a connection, the
	/// framework assemblies its typed data context was compiled against, and the driver's assemblies), LINQPad.Runtime,
	/// the data context's assembly, the query's own references and those of its NuGet packages and their dependencies.
	/// </summary>
	public virtual string[] GetReferences ()
	{
		var repository = Query.Repository;
		var driver = repository?.Driver;
		var refs = new List<string> (driver == null ? Query.FrameworkResolver.GetReferenceAssemblies() : DataContextDriver.GetCoreFxReferenceAssemblies (repository));
		// The driver's assemblies: "*" stands for all of them.
		if (driver != null)
			refs.AddRange (driver.GetAssembliesToAdd (repository).SelectMany (a => a == "*" ? DataContextDriver.ResolveReferences (repository, true).CompilationAssemblyPaths : [a]));
		refs.Add (typeof (QueryCore).Assembly.Location);
		if (DataContextInfo?.AssemblyPath is { Length: > 0 } dcPath) refs.Add (dcPath);
		refs.AddRange (Query.AdditionalReferences.Select (Environment.ExpandEnvironmentVariables));
		if (Query.NuGetReferences.Length > 0)
			refs.AddRange (ReferenceSet.ForNuGetPackages (Query.FrameworkResolver.MajorMinorString, false, Query.NuGetReferences).CompilationPaths);
		// One assembly per simple name: the query's own references win over the framework's.
		return refs.AsEnumerable().Reverse().DistinctBy (r => Path.GetFileNameWithoutExtension (r), StringComparer.OrdinalIgnoreCase).Reverse().ToArray();
	}

	/// <summary>A new assembly path in the temp folder, for one compile.</summary>
	protected static string NewAssemblyPath () =>
		Path.Combine (Settings.TempFolder, "Queries", "query_" + IO.TempFileRef.GetRandomName (8) + ".dll");

	/// <summary>
	/// True for an assembly compiled from a query (named query_xxxxxxxx, see NewAssemblyPath), whose types
	/// are shown as they are even when not public; with includeMyExtensions, also for MyExtensions.
	/// </summary>
	public static bool IsQueryAssembly (string assemblyFullName, bool includeMyExtensions)
	{
		if (string.IsNullOrEmpty (assemblyFullName)) return false;
		var name = new System.Reflection.AssemblyName (assemblyFullName).Name ?? "";
		return name.StartsWith ("query_", StringComparison.OrdinalIgnoreCase)
			|| includeMyExtensions && name.Equals ("MyExtensions", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>True for the file (path or name) of an assembly compiled from a query (see NewAssemblyPath).</summary>
	public static bool IsQueryAssemblyFile (string fileName) =>
		!string.IsNullOrEmpty (fileName) && Path.GetFileName (fileName).StartsWith ("query_", StringComparison.OrdinalIgnoreCase);
}
