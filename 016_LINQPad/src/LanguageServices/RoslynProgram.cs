/*
 * The base of the Roslyn-language programs (C#, VB): it parses the program text and the extra
 * source files into syntax trees, binds them into one compilation, maps Roslyn diagnostics to
 * editor locations, and emits the assembly with a portable PDB.
 */
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.Host.Mef;
using Microsoft.CodeAnalysis.VisualBasic;

namespace LINQPad.LanguageServices;

public abstract class RoslynProgram : UserProgram
{
	/// <summary>The previous program of the same query; its references are reused when they're unchanged.</summary>
	protected readonly RoslynProgram Parent;
	Task<SemanticData> _semanticData;
	readonly object _locker = new ();

	/// <summary>The compilation of a program, with its main syntax tree.</summary>
	public record SemanticData (Compilation Compilation, SyntaxTree MainTree)
	{
		public SemanticModel GetSemanticModel () => Compilation.GetSemanticModel (MainTree);
	}

	protected RoslynProgram (ProgramInput input, RoslynProgram parent) : base (input)
	{
		Parent = parent;
	}

	/// <summary>A workspace for the editor's language services (formatting, completion).</summary>
	public static AdhocWorkspace WorkspaceFactory (EditorLanguage language) => new (MefHostServices.DefaultHost);

	protected abstract AdhocWorkspace CreateWorkspace ();
	protected abstract ParseOptions GetRoslynParseOptions (bool interactive);
	/// <summary>The Roslyn language name ("C#" or "Visual Basic").</summary>
	protected abstract string LanguageName { get; }
	protected internal abstract SyntaxTree CreateSyntaxTree (string source, string runtimeVersion, bool partialProgram, CancellationToken cancelToken);
	protected abstract CompilationOptions GetCompilationOptions ();
	protected abstract bool IsKeyword (SyntaxToken token);
	protected abstract bool IsContextualKeyword (SyntaxToken token);

	public override bool IsSemanticDataReady => _semanticData?.IsCompletedSuccessfully == true;

	/// <summary>The compilation when it's built, else null (without waiting).</summary>
	public SemanticData SemanticDataIfReady => IsSemanticDataReady ? _semanticData.Result : null;

	/// <summary>The compilation of the program (built once, on a worker thread).</summary>
	public Task<SemanticData> GetSemanticDataAsync (CancellationToken cancelToken = default)
	{
		lock (_locker)
			return _semanticData ??= Task.Run (() => CreateSemanticData (CancellationToken.None));
	}

	SemanticData CreateSemanticData (CancellationToken cancelToken)
	{
		var mainTree = CreateSyntaxTree (Input.Source, Input.RuntimeVersion, false, cancelToken);
		var extraTrees = Input.AdditionalSources.Select (s => ParseExtraSource (s.Source, s.FilePath, cancelToken));
		var references = GetMetadataReferences();
		var name = Path.GetFileNameWithoutExtension (Input.AssemblyPath);
		var options = GetCompilationOptions();

		Compilation compilation = LanguageName == LanguageNames.VisualBasic
			? VisualBasicCompilation.Create (name, extraTrees.Prepend (mainTree), references, (VisualBasicCompilationOptions)options)
			: CSharpCompilation.Create (name, extraTrees.Prepend (mainTree), references, (CSharpCompilationOptions)options);

		return new SemanticData (compilation, mainTree);
	}

	SyntaxTree ParseExtraSource (string source, string path, CancellationToken cancelToken) => LanguageName == LanguageNames.VisualBasic
		? VisualBasicSyntaxTree.ParseText (source, (VisualBasicParseOptions)GetRoslynParseOptions (false), path, Encoding.UTF8, cancelToken)
		: CSharpSyntaxTree.ParseText (source, (CSharpParseOptions)GetRoslynParseOptions (false), path, Encoding.UTF8, cancelToken);

	MetadataReference[] GetMetadataReferences ()
	{
		var paths = Input.References.ToArray();
		// The parent's references are reused when the list is the same, which saves reading the files again.
		if (Parent?._semanticData is { IsCompletedSuccessfully: true } p &&
			p.Result.Compilation.References.OfType<PortableExecutableReference>().Select (r => r.FilePath).SequenceEqual (paths))
			return p.Result.Compilation.References.ToArray();
		return paths.Select (r => (MetadataReference)MetadataReference.CreateFromFile (r)).ToArray();
	}

	public override async Task<SourceDiagnostic[]> ParseAsync (CancellationToken cancelToken)
	{
		var data = await GetSemanticDataAsync (cancelToken).CAF();
		var diagnostics = await data.Compilation.GetDiagnosticsExAsync (cancelToken).CAF();
		return ToSourceDiagnostics (diagnostics, data.MainTree);
	}

	public override async Task<SourceDiagnostic[]> EmitAsync (string outputPath, CancellationToken cancelToken)
	{
		var data = await GetSemanticDataAsync (cancelToken).CAF();
		var pdbPath = Path.ChangeExtension (outputPath, ".pdb");
		EmitResult result;
		using (var peStream = File.Create (outputPath))
		using (var pdbStream = File.Create (pdbPath))
			result = data.Compilation.Emit (peStream, pdbStream,
				options: new EmitOptions (debugInformationFormat: DebugInformationFormat.PortablePdb, pdbFilePath: pdbPath),
				cancellationToken: cancelToken);

		// A failed emit leaves no half-written assembly behind.
		if (!result.Success)
		{
			Util.Try (() => File.Delete (outputPath));
			Util.Try (() => File.Delete (pdbPath));
		}
		return ToSourceDiagnostics (result.Diagnostics.Where (RoslynExtensions.ShouldIncludeDiagnostic), data.MainTree);
	}

	SourceDiagnostic[] ToSourceDiagnostics (IEnumerable<Diagnostic> diagnostics, SyntaxTree mainTree) =>
		diagnostics.Where (d => d.Severity is DiagnosticSeverity.Error or DiagnosticSeverity.Warning)
			.OrderByDescending (d => d.Severity)
			.Select (d => ToSourceDiagnostic (d, mainTree))
			.ToArray();

	/// <summary>
	/// Code under a #line directive reports the file it names. Other code of the main tree is the
	/// query's, shifted by the generated lines and indent before it; other trees report their own path.
	/// </summary>
	protected SourceDiagnostic ToSourceDiagnostic (Diagnostic d, SyntaxTree mainTree)
	{
		ProgramLocation location = null;
		if (d.Location.IsInSource)
		{
			var span = d.Location.GetMappedLineSpan();
			var start = span.StartLinePosition;
			int? length = span.StartLinePosition.Line == span.EndLinePosition.Line ? span.EndLinePosition.Character - start.Character : null;
			if (span.HasMappedPath)
				location = new ProgramLocation (span.Path, start.Line, start.Character, length);
			else if (d.Location.SourceTree == mainTree)
				location = new ProgramLocation (true, start.Line - Input.EditorStartLine, Math.Max (0, start.Character - Input.IndentationOffset), length);
			else
				location = new ProgramLocation (d.Location.SourceTree?.FilePath, start.Line, start.Character, length);
		}
		bool isUnused = d.Id is "CS0168" or "CS0219" or "CS8019" or "BC42024";
		return new SourceDiagnostic (location, d.Severity != DiagnosticSeverity.Error, d.Id, false, isUnused, false,
			() => d.GetMessage (System.Globalization.CultureInfo.InvariantCulture), () => d.GetMessage(), () => d.ToString(), d);
	}

	public override string ImportKeyword => "using";
}
