/*
 * Turns a C# query into a program: the query's own text (with #load / #r / #LINQPad / #define lines
 * taken out and acted upon) goes into partial class UserQuery - inside Main for statements and
 * expressions - under #line directives, so that diagnostics point at the user's lines. Using
 * directives and types are lifted out of the class ("outer constructs"). Every #load-ed script and
 * My Extensions becomes a LinqReference (see LinqReferenceResolver): its statements are injected at
 * the start of Main and the rest is compiled as a file of its own.
 */
using System.Text;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using LINQPad.LanguageServices;

namespace LINQPad.ExecutionModel;

public class CSharpQueryCompiler : QueryCompiler
{
	readonly CSharpQueryCompiler _lastCompiler;

	/// <summary>The #load-ed scripts (and My Extensions) that the last program took in.</summary>
	public LinqReference[] LinqReferences { get; private set; } = [];

	public override NuGetPackageRef[] NuGetReferences => [.. NuGetPackageRef.Combine (Query.NuGetReferences, LinqReferences.SelectMany (r => r.Query.NuGetReferences))];

	public CSharpQueryCompiler (QueryCore query, DataContextInfo dcInfo, CSharpQueryCompiler lastCompiler, QueryCompilationOptions options)
		: base (query, dcInfo, options)
	{
		_lastCompiler = lastCompiler;
		// Only one level of history is kept.
		if (_lastCompiler != null) _lastCompiler._lastProgram = null;
	}

	CSharpProgram _lastProgram;

	protected override UserProgram CreateProgram ()
	{
		string runtime = Query.FrameworkResolver.MajorMinorString;
		var references = new List<string> (GetReferences());
		var preProcDirectives = new List<string>();
		bool? optimize = null;
		bool checkOverflow = false;
		bool noNest = false;

		// 1. The query's own directive lines: each is acted upon and blanked, keeping the line count.
		var loadLines = new List<(LinqReference.LoadDirective Directive, int Line)>();
		string content = CSharpUtil.VisitDirectives (Query.Source, li =>
		{
			string trim = li.Line.Trim();
			if (LinqReference.ParseLoadDirectiveLine (li.Line, li.LineNumber) is { } d)
			{
				loadLines.Add ((d, li.LineNumber));
				return "";
			}
			if (trim.StartsWith ("#r "))
			{
				var path = trim.Substring (3).Trim().Trim ('"');
				if (!path.StartsWith ("nuget:", StringComparison.OrdinalIgnoreCase))
					references.Add (IO.PathUtil.DecodeFolder (Environment.ExpandEnvironmentVariables (path)));
				return "";
			}
			if (trim.StartsWith ("#:") || trim.StartsWith ("#!")) return "";
			if (trim.StartsWith ("#LINQPad"))
			{
				var options = trim.Substring (8).ToLowerInvariant();
				if (options.Contains ("nonest")) noNest = true;
				if (options.Contains ("optimize+")) optimize = true;
				else if (options.Contains ("optimize-")) optimize = false;
				if (options.Contains ("checked+")) checkOverflow = true;
				return "";
			}
			if (!Query.IsCsFile && (trim.StartsWith ("#define") || trim.StartsWith ("#undef")))
			{
				preProcDirectives.Add (trim);
				return "";
			}
			return li.Line;
		});

		// 2. My Extensions and the #load-ed scripts (and what they #load in turn).
		var loads = new List<LinqReference>();
		var loadedFiles = new HashSet<string> (StringComparer.OrdinalIgnoreCase);
		if (Query.FilePath != null) loadedFiles.Add (Query.FilePath);

		if (!Query.DisableMyExtensions && !Query.IsMyExtensions && !Query.IsLinqReference && File.Exists (MyExtensionsManager.QueryFilePath)
			&& loadedFiles.Add (MyExtensionsManager.QueryFilePath))
		{
			var myExt = new QueryCore { IsLinqReference = true };
			myExt.Open (MyExtensionsManager.QueryFilePath, readOnly: true, reset: false, virtualPath: null, sanitizer: null);
			AddLoad (myExt);
		}

		var errorLines = new Dictionary<int, string>();
		foreach (var (directive, line) in loadLines)
			foreach (var r in LinqReference.ResolveWithWildcard (directive, Query.VirtualPath, loads.Count + 1))
				if (r.Error != null) errorLines[line] = r.Error;
				else if (loadedFiles.Add (r.FilePath)) AddLoad (r.Query);

		void AddLoad (QueryCore loaded)
		{
			var reference = LinqReferenceResolver.FromQuery (loaded, loads.Count + 1);
			loads.Add (reference);
			references.AddRange (loaded.AdditionalReferences.Select (Environment.ExpandEnvironmentVariables));
			if (loaded.NuGetReferences.Length > 0)
				references.AddRange (ReferenceSet.ForNuGetPackages (runtime, false, loaded.NuGetReferences).CompilationPaths);
			optimize ??= reference.Optimize;
			checkOverflow |= reference.CheckOverflow;
			// A loaded script's own #loads resolve against its folder.
			foreach (var line in loaded.Source.Split ('\n'))
				if (LinqReference.ParseLoadDirectiveLine (line) is { } d)
					foreach (var r in LinqReference.ResolveWithWildcard (d, loaded.FilePath, loads.Count + 1))
						if (r.Error == null && loadedFiles.Add (r.FilePath)) AddLoad (r.Query);
		}

		// A #load that can't be resolved becomes an #error on its line.
		if (errorLines.Count > 0)
		{
			var lines = content.Split ('\n');
			foreach (var (line, error) in errorLines)
				lines[line] = "#error " + error.Replace ('\r', ' ') + (lines[line].EndsWith ("\r") ? "\r" : "");
			content = string.Join ("\n", lines);
		}

		LinqReferences = loads.ToArray();

		// 3. The program text.
		const string nl = "\r\n";
		string queryPath = '"' + CSharpProgram.QueryFileName + '"';
		var header = new StringBuilder();
		foreach (var d in preProcDirectives) header.Append (d).Append (nl);
		foreach (var ns in ImportedNamespaces.Append ("LINQPad").Distinct())
			header.Append (ns.StartsWith ("using ") || ns.StartsWith ("#") ? ns : "using " + ns + ";").Append (nl);
		foreach (var load in loads.Where (l => !string.IsNullOrWhiteSpace (l.ImportsToInject)))
			header.Append (load.ImportsToInject).Append (nl);

		string baseClass = DataContextInfo?.TypeName is { Length: > 0 } t ? " : " + t : "";
		string injected = string.Concat (loads.Where (l => l.SourceToInject != null).Select (l => l.SourceToInject));
		string body, externalized = "";

		if (Query.IsCsFile && !CSharpSyntaxTree.ParseText (content, CSharpProgram.GetParseOptions (runtime)).GetRoot().ChildNodes().Any (n => n is GlobalStatementSyntax))
		{
			// A plain C# file compiles as it is.
			body = $"#line 1 {queryPath}{nl}{content}";
		}
		else if (Query.QueryKind == ScriptLanguage.Program)
		{
			var tree = CSharpSyntaxTree.ParseText (content, CSharpProgram.GetParseOptions (runtime, isProgram: true));
			if (!noNest) noNest = HasFileModifier (tree);
			content = ExtractOuterConstructsForProgram (content, tree, noNest, nl, out string imports, out externalized) ?? content;
			header.Append (imports).Append (nl);
			if (injected.Length > 0)
				content = LinqReferenceResolver.InjectMainMethod (content, injected, nl, runtime, 0, CSharpProgram.QueryFileName);
			body = $"public partial class UserQuery{baseClass}{nl}{{{nl}#line 1 {queryPath}{nl}{content}{nl}#line default{nl}}}";
		}
		else
		{
			// An expression is dumped: the call opens on a line of its own, so that the query's first line keeps its columns,
			// mapped to the query's first line, where a run-time error in the statement as a whole is placed.
			var dumpOpen = Query.QueryKind == ScriptLanguage.Expression ? $"#line 1 {queryPath}{nl}LINQPad.Extensions.Dump ({nl}" : "";
			if (Query.QueryKind == ScriptLanguage.Expression)
				content += nl + ");";
			content = ExtractOuterConstructsForStatements (content, queryPath, runtime, nl, out string imports, out externalized);
			header.Append (imports).Append (nl);
			bool isAsync = NeedsAsyncMain (CSharpSyntaxTree.ParseText (content, CSharpProgram.GetParseOptions (runtime)).GetRoot());
			body = $"public partial class UserQuery{baseClass}{nl}{{{nl}\t{(isAsync ? "async System.Threading.Tasks.Task" : "void")} Main(){nl}\t{{{nl}" +
				$"{injected}{dumpOpen}#line 1 {queryPath}{nl}{content}{nl}#line default{nl}\t}}{nl}}}";
		}

		string source = header + "#line hidden" + nl + body + nl + externalized;

		var input = new ProgramInput
		{
			AssemblyPath = NewAssemblyPath(),
			Source = source,
			AdditionalSources = loads.Where (l => !string.IsNullOrWhiteSpace (l.SourceToExternalize))
				.Select (l => (l.FilePath, l.SourceToExternalize)).ToArray(),
			References = references.Distinct (StringComparer.OrdinalIgnoreCase).ToArray(),
			RuntimeVersion = runtime,
			Optimize = Options.Optimize ?? optimize ?? false,
			CheckOverflow = checkOverflow,
		};
		return _lastProgram = new CSharpProgram (input, _lastCompiler?._lastProgram);
	}

	static bool IsOuterConstruct (MemberDeclarationSyntax m) =>
		m is BaseTypeDeclarationSyntax or DelegateDeclarationSyntax or BaseNamespaceDeclarationSyntax;

	/// <summary>True when the code awaits outside any lambda or local function, so Main must be async.</summary>
	static bool NeedsAsyncMain (SyntaxNode root) =>
		root.DescendantNodes (n => n is not (AnonymousFunctionExpressionSyntax or LocalFunctionStatementSyntax or BaseTypeDeclarationSyntax))
			.Any (n => n is AwaitExpressionSyntax
				|| n is ForEachStatementSyntax { AwaitKeyword.RawKind: (int)SyntaxKind.AwaitKeyword }
				|| n is UsingStatementSyntax { AwaitKeyword.RawKind: (int)SyntaxKind.AwaitKeyword }
				|| n is LocalDeclarationStatementSyntax { AwaitKeyword.RawKind: (int)SyntaxKind.AwaitKeyword });

	/// <summary>Replaces a span's characters with spaces, keeping its line breaks.</summary>
	static void Blank (char[] chars, TextSpan span)
	{
		for (int i = span.Start; i < span.End; i++)
			if (chars[i] is not ('\r' or '\n')) chars[i] = ' ';
	}

	static int LineOf (SyntaxNode node) => node.GetLocation().GetLineSpan().StartLinePosition.Line;

	/// <summary>
	/// Finds an #if whose conditional block spans both the statements and the outer constructs (types
	/// and namespaces) after them, which can't be split apart; null if there's none.
	/// </summary>
	public static IfDirectiveTriviaSyntax FindConditionalStraddlingOuterConstructs (CompilationUnitSyntax root)
	{
		var firstOuter = root.Members.FirstOrDefault (IsOuterConstruct);
		if (firstOuter == null || !root.Members.Any (m => m is GlobalStatementSyntax && m.SpanStart < firstOuter.SpanStart)) return null;
		int boundary = firstOuter.SpanStart;
		var open = new Stack<IfDirectiveTriviaSyntax>();
		for (var directive = root.GetFirstDirective(); directive != null; directive = directive.GetNextDirective())
		{
			if (directive is IfDirectiveTriviaSyntax ifd) open.Push (ifd);
			else if (directive is EndIfDirectiveTriviaSyntax endIf && open.Count > 0)
			{
				var start = open.Pop();
				if (start.SpanStart < boundary && endIf.SpanStart > boundary) return start;
			}
		}
		return null;
	}

	/// <summary>
	/// Lifts the using directives and the types/namespaces out of statements: returns the statements
	/// (with those lines blanked), the using directives (importsToInject), and the types, each under a
	/// "#line n extScriptRefId" directive so that they keep reporting their own lines (sourceToExternalize).
	/// </summary>
	public static string ExtractOuterConstructsForStatements (string content, string extScriptRefId, string runtimeVersion, string lineSeparator,
		out string importsToInject, out string sourceToExternalize)
	{
		var root = (CompilationUnitSyntax)CSharpSyntaxTree.ParseText (content, CSharpProgram.GetParseOptions (runtimeVersion)).GetRoot();
		var chars = content.ToCharArray();
		var imports = new StringBuilder();
		var externalized = new StringBuilder();

		foreach (var node in root.Externs.Cast<SyntaxNode>().Concat (root.Usings))
		{
			imports.Append (node.ToString()).Append (lineSeparator);
			Blank (chars, node.Span);
		}
		foreach (var node in root.AttributeLists.Cast<SyntaxNode>().Concat (root.Members.Where (IsOuterConstruct)))
		{
			externalized.Append ($"#line {LineOf (node) + 1} {extScriptRefId}").Append (lineSeparator).Append (node.ToString()).Append (lineSeparator);
			Blank (chars, node.Span);
		}
		importsToInject = imports.ToString();
		sourceToExternalize = externalized.ToString();
		return new string (chars);
	}

	/// <summary>
	/// Lifts what can't live inside partial class UserQuery out of a program: using directives
	/// (importsToInject), namespaces and static classes with extension methods - or, with noNest, every
	/// type (sourceToExternalize, each under "#line n"). Returns null when there's nothing to lift.
	/// </summary>
	public static string ExtractOuterConstructsForProgram (string content, SyntaxTree tree, bool noNest, string lineSeparator,
		out string importsToInject, out string sourceToExternalize)
	{
		var root = (CompilationUnitSyntax)tree.GetRoot();
		var chars = content.ToCharArray();
		var imports = new StringBuilder();
		var externalized = new StringBuilder();
		bool changed = false;

		foreach (var node in root.Externs.Cast<SyntaxNode>().Concat (root.Usings))
		{
			imports.Append (node.ToString()).Append (lineSeparator);
			Blank (chars, node.Span);
			changed = true;
		}
		foreach (var node in root.AttributeLists.Cast<SyntaxNode>().Concat (root.Members.Where (m => MustBeOuter (m, noNest))))
		{
			externalized.Append (lineSeparator).Append ($"#line {LineOf (node) + 1}").Append (lineSeparator).Append (node.ToString());
			Blank (chars, node.Span);
			changed = true;
		}
		importsToInject = imports.ToString();
		sourceToExternalize = externalized.ToString();
		return changed ? new string (chars) : null;
	}

	static bool MustBeOuter (MemberDeclarationSyntax m, bool noNest) =>
		m is BaseNamespaceDeclarationSyntax ||
		noNest && m is BaseTypeDeclarationSyntax or DelegateDeclarationSyntax ||
		// Extension methods must be in a top-level static class.
		m is ClassDeclarationSyntax c && c.Modifiers.Any (SyntaxKind.StaticKeyword) &&
			c.Members.OfType<MethodDeclarationSyntax>().Any (md => md.ParameterList.Parameters.FirstOrDefault()?.Modifiers.Any (SyntaxKind.ThisKeyword) == true) ||
		m is ClassDeclarationSyntax { Members: var members } && members.Any (x => x.Kind() == SyntaxKind.ExtensionBlockDeclaration);

	/// <summary>True when a type is declared with the 'file' modifier (which can't be nested, so nothing is).</summary>
	public static bool HasFileModifier (SyntaxTree tree) =>
		tree.GetRoot().DescendantNodes (n => n is CompilationUnitSyntax or BaseNamespaceDeclarationSyntax)
			.OfType<MemberDeclarationSyntax>().Any (m => m.Modifiers.Any (SyntaxKind.FileKeyword));

	/// <summary>
	/// Turns a statements (or expression) query into a program: its using directives stay at the top,
	/// its statements become the body of Main (async when they await, or when forceAsync), and its types
	/// follow. needsTaskImport: Main returns Task and the text doesn't import System.Threading.Tasks.
	/// </summary>
	public static string ConvertStatementsToProgram (string source, ScriptLanguage kind, string runtimeVersion, string indent, bool forceAsync,
		string newLine, out bool needsTaskImport)
	{
		newLine ??= "\r\n";
		source ??= "";
		if (kind == ScriptLanguage.Expression && source.Trim().Length > 0)
			source = "(" + source.Trim() + ").Dump();";

		var root = (CompilationUnitSyntax)CSharpSyntaxTree.ParseText (source, CSharpProgram.GetParseOptions (runtimeVersion)).GetRoot();
		var chars = source.ToCharArray();
		var usings = string.Join (newLine, root.Externs.Cast<SyntaxNode>().Concat (root.Usings).Select (u => u.ToString()));
		var types = string.Join (newLine + newLine, root.Members.Where (IsOuterConstruct).Select (m => m.ToFullString().Trim()));
		foreach (var node in root.Externs.Cast<SyntaxNode>().Concat (root.Usings).Concat (root.Members.Where (IsOuterConstruct)))
			Blank (chars, node.FullSpan);

		var statements = new string (chars).Replace ("\r\n", "\n").Split ('\n').Select (l => l.TrimEnd()).ToList();
		while (statements.Count > 0 && statements[0].Length == 0) statements.RemoveAt (0);
		while (statements.Count > 0 && statements[^1].Length == 0) statements.RemoveAt (statements.Count - 1);

		bool isAsync = forceAsync || NeedsAsyncMain (root);
		needsTaskImport = isAsync && !root.Usings.Any (u => u.Name?.ToString() == "System.Threading.Tasks");

		var sb = new StringBuilder();
		if (usings.Length > 0) sb.Append (usings).Append (newLine).Append (newLine);
		sb.Append (isAsync ? "async Task Main()" : "void Main()").Append (newLine).Append ('{').Append (newLine);
		foreach (var line in statements)
			sb.Append (line.Length == 0 ? "" : indent + line).Append (newLine);
		sb.Append ('}');
		if (types.Length > 0) sb.Append (newLine).Append (newLine).Append (types);
		return sb.ToString();
	}
}
