/*
 * A C# query as a Roslyn program: the parse options (language version, preprocessor symbols for
 * the target .NET version) and compilation options that queries compile with.
 */
using System.Text;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace LINQPad.LanguageServices;

public class CSharpProgram : RoslynProgram
{
	public CSharpProgram (ProgramInput input, CSharpProgram parent = null) : base (input, parent) { }

	/// <summary>The file name that the query's own code reports in diagnostics (see ProgramLocation.IsActiveQueryPath).</summary>
	public const string QueryFileName = ProgramLocation.ActiveQueryFileName + ".cs";

	/// <summary>
	/// The options to parse query code with. isProgram: the code has top-level methods (a Program query
	/// or a script) and is parsed as a script, which keeps them as methods; otherwise it's parsed as a
	/// regular file (where top-level code is top-level statements). Documentation comments are parsed,
	/// so that unused usings are reported (CS8019).
	/// </summary>
	public static CSharpParseOptions GetParseOptions (string runtimeVersion, bool isProgram = false, IEnumerable<string> extraPreprocessorSymbols = null) =>
		new CSharpParseOptions (
			UserOptionsLive.Instance.UseLatestRoslynFeatures ? LanguageVersion.Preview : LanguageVersion.Latest,
			DocumentationMode.Parse,
			isProgram ? SourceCodeKind.Script : SourceCodeKind.Regular,
			GetPreProcSymbols (runtimeVersion, false).Concat (extraPreprocessorSymbols ?? []));

	/// <summary>
	/// The symbols that query code can test with #if: LINQPAD, NET and NETCOREAPP, NETx_y and
	/// NETx_y_OR_GREATER for each version up to the target, and CMD when the host runs without a user.
	/// </summary>
	public static string[] GetPreProcSymbols (string runtimeVersion, bool automated)
	{
		var symbols = new List<string> { "LINQPAD", "NET", "NETCOREAPP" };
		if (Version.TryParse (runtimeVersion, out var v))
		{
			symbols.Add ($"NET{v.Major}_{Math.Max (0, v.Minor)}");
			for (int major = 5; major <= v.Major; major++)
				symbols.Add ($"NET{major}_0_OR_GREATER");
			symbols.Add ("NETCOREAPP3_1_OR_GREATER");
		}
		if (automated) symbols.Add ("CMD");
		return symbols.ToArray();
	}

	protected override AdhocWorkspace CreateWorkspace () => WorkspaceFactory (EditorLanguage.CSharp);
	protected override ParseOptions GetRoslynParseOptions (bool interactive) => GetParseOptions (Input.RuntimeVersion, interactive);
	protected override string LanguageName => LanguageNames.CSharp;
	public override string SourceFileExtension => ".cs";

	/// <summary>The tree of the whole program, in the folder of the assembly.</summary>
	protected internal override SyntaxTree CreateSyntaxTree (string source, string runtimeVersion, bool partialProgram, CancellationToken cancelToken) =>
		CSharpSyntaxTree.ParseText (source, GetParseOptions (runtimeVersion, partialProgram),
			Path.Combine (Path.GetDirectoryName (Input.AssemblyPath) ?? "", Path.GetFileNameWithoutExtension (Input.AssemblyPath) + SourceFileExtension),
			Encoding.UTF8, cancelToken);

	protected override CompilationOptions GetCompilationOptions () =>
		new CSharpCompilationOptions (
			Input.IsExe ? OutputKind.ConsoleApplication : OutputKind.DynamicallyLinkedLibrary,
			optimizationLevel: Input.Optimize ? OptimizationLevel.Release : OptimizationLevel.Debug,
			checkOverflow: Input.CheckOverflow,
			allowUnsafe: true,
			platform: Input.X86 ? Platform.X86 : Platform.AnyCpu,
			nullableContextOptions: NullableContextOptions.Disable,
			// Version mismatches between the reference assemblies and the runtime's are expected.
			specificDiagnosticOptions: [new ("CS1701", ReportDiagnostic.Suppress), new ("CS1702", ReportDiagnostic.Suppress)]);

	protected override bool IsKeyword (SyntaxToken token) => SyntaxFacts.IsKeywordKind (token.Kind());
	protected override bool IsContextualKeyword (SyntaxToken token) => SyntaxFacts.IsContextualKeyword (token.Kind());

	public override string[] GetKeywords () => SyntaxFacts.GetKeywordKinds().Select (SyntaxFacts.GetText).ToArray();
	public override string[] GetContextualKeywords () => SyntaxFacts.GetContextualKeywordKinds().Select (SyntaxFacts.GetText).ToArray();
}
