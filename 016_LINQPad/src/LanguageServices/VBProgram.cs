/*
 * Visual Basic flavour of RoslynProgram: it supplies the VB workspace, parse and compilation
 * options, file extension and keyword lists that the base class reaches through these overrides.
 * Editor parsing uses the latest language version, and script mode for partial programs.
 * Compilation options carry their own VB 10 parse options with _MyType defined as Console, plus
 * settings taken from the program input.
 */
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using System.Collections.Immutable;

namespace LINQPad.LanguageServices;

class VBProgram : RoslynProgram
{
	/// <summary>
	/// The raw string's content sits on one line, so Split() with no arguments breaks it on
	/// whitespace and yields one entry per word.
	/// </summary>
	public static readonly string[] Keywords = """
		AddHandler AddressOf Alias And AndAlso As Boolean ByRef Byte ByVal Call Case Catch CBool CByte CChar CDate CDec CDbl Char CInt Class CLng CObj Const Continue CSByte CShort CSng CStr CType CUInt CULng CUShort Date Decimal Declare Default Delegate Dim DirectCast Do Double Each Else ElseIf End Enum Erase Error Event Exit False Finally For Friend Function Get GetType GetXMLNamespace Global GoTo Handles If Implements Imports In Inherits Integer Interface Is IsNot Let Lib Like Long Loop Me Mod Module MustInherit MustOverride MyBase MyClass Namespace Narrowing New Next Not Nothing NotInheritable NotOverridable Object Of On Operator Option Optional Or OrElse Overloads Overridable Overrides ParamArray Partial Private Property Protected Public RaiseEvent ReadOnly ReDim REM RemoveHandler Resume Return SByte Select Set Shadows Shared Short Single Static Step Stop String Structure Sub SyncLock Then Throw To True Try TryCast TypeOf UInteger ULong UShort Using When While Widening With WithEvents WriteOnly
		""".Split ().ToArray();

	public static readonly string[] ContextualKeywords = """
		Ascending Aggregate Ansi Assembly Auto Binary Compare Custom Descending Distinct Equals Explicit From Group Into IsFalse IsTrue Join Key Mid Off Order By Preserve Skip Strict Take Take Text Unicode Until Where
		""".Split ().ToArray();

	public VBProgram (ProgramInput input, VBProgram parent = null) : base (input, parent) { }
	
	protected override AdhocWorkspace CreateWorkspace () => WorkspaceFactory (EditorLanguage.VisualBasic);
	
	/// <summary>
	/// Script kind lets top-level statements parse, and Parse mode reads doc comments without
	/// reporting their diagnostics.
	/// </summary>
	public static VisualBasicParseOptions GetParseOptions (bool interactive) => 
		new (LanguageVersion.Latest, DocumentationMode.Parse, interactive ? SourceCodeKind.Script : SourceCodeKind.Regular);

	protected override ParseOptions GetRoslynParseOptions (bool interactive) => GetParseOptions (interactive);
	
	public override string SourceFileExtension => ".vb";

	protected override string LanguageName => "Visual Basic";
	
	public override string ImportKeyword => "import";

	protected internal override SyntaxTree CreateSyntaxTree (
		string source, 
		string runtimeVersion,
		bool partialProgram, 
		CancellationToken cancelToken)
	{
		// partialProgram selects script parsing. The tree's path is the assembly path with a .vb
		// extension, so q.dll gives q.vb, and diagnostics carry that name.
		return VisualBasicSyntaxTree.ParseText (source, GetParseOptions (partialProgram), 
			Path.ChangeExtension (Input.AssemblyPath, SourceFileExtension), Encoding.UTF8, cancelToken);
	}
	
	protected override CompilationOptions GetCompilationOptions ()
	{
		// These parse options differ from GetParseOptions: they pin the language version to VB 10,
		// report doc-comment diagnostics and define _MyType as Console for code that tests it.
		VisualBasicParseOptions options = new (LanguageVersion.VisualBasic10, DocumentationMode.Diagnose, SourceCodeKind.Regular,
			[new ("_MyType", "Console")]);

		// Exe inputs build a console application; everything else builds a class library.
		var outputKind = Input.IsExe ? OutputKind.ConsoleApplication : OutputKind.DynamicallyLinkedLibrary;

		string assemblyIdentityComparer = "Script";

		var optimizationLevel = Input.Optimize ? OptimizationLevel.Release : OptimizationLevel.Debug;
		var checkOverflow = Input.CheckOverflow;

		var appConfigPath = (string) null;
		var xmlReferenceResolver = (XmlReferenceResolver) null;
		var strictMode = Input.StrictVBMode ? OptionStrict.On : OptionStrict.Off;
		bool explicitFlag = true;
		bool inferFlag = true;
		bool disableEmbed = false;
		
		var platform = Input.X86 ? Platform.X86 : Platform.AnyCpu;

		// Arguments are positional, so any change must keep each value at its place in the
		// VisualBasicCompilationOptions constructor's parameter order rather than rely on the
		// local variable names. The final call sets the desktop assembly identity comparer on the
		// result.
		return new VisualBasicCompilationOptions (outputKind, null, null,
				assemblyIdentityComparer, null, null, strictMode, explicitFlag, inferFlag,
				disableEmbed, options, true, optimizationLevel, checkOverflow, appConfigPath, null,
				default, null, platform, ReportDiagnostic.Hidden, null, true, false,
				xmlReferenceResolver, null, null, null, null, false, false).WithAssemblyIdentityComparer (
				DesktopAssemblyIdentityComparer.Default);
	}

	/// <summary>
	/// Token classification uses the VB syntax-fact extensions and ignores the static word lists,
	/// which only serve GetKeywords and GetContextualKeywords.
	/// </summary>
	protected override bool IsKeyword (SyntaxToken token) => token.IsKeyword();
	protected override bool IsContextualKeyword (SyntaxToken token) => token.IsContextualKeyword();

	public override string[] GetKeywords () => Keywords;
	public override string[] GetContextualKeywords () => ContextualKeywords;
}
