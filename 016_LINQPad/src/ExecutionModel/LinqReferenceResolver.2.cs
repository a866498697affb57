/*
 * Turns a query's source into a LinqReference that another query can include. It first consumes
 * LINQPad directives, hoists #define/#undef lines and blanks any "#region private::" blocks, then
 * follows one of three paths. A .cs file without top-level statements is externalized whole.
 * Statements and expressions are split into injected and externalized source. A program has its
 * Main blanked, hook methods renamed with the query index, and the rest wrapped in partial class
 * UserQuery. Local functions share a lazily parsed tree that must be reset to null whenever
 * content changes.
 */
extern alias ScriptCompilers;
using LINQPad.ObjectModel;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;
using ScriptCompilers::LINQPad.LanguageServices;
using CSharpExtensions = Microsoft.CodeAnalysis.CSharp.CSharpExtensions;

namespace LINQPad.ExecutionModel;

using static ExtensionMethods;

class LinqReferenceResolver
{
	/// <summary>
	/// queryIndex is appended to renamed hook methods, so OnStart in query 2 becomes OnStart2, and
	/// it is stored in HookMethods.
	/// </summary>
	public static LinqReference FromQuery (QueryCore query, int queryIndex)
	{
		var parseOptions = CSharpProgram.GetParseOptions (
			query.FrameworkResolver.MajorMinorString, query.QueryKind != QueryLanguage.Statements);

		var content		= query.Source;
		var tree		= (SyntaxTree) null;
		var methods		= (MethodDeclarationSyntax[]) null;

		// True only for a Statements query loaded from a header-less .cs file whose root has no
		// global statements. Short-circuiting means GetTree parses and caches the original source
		// only when the first three tests pass.
		bool csFileWithoutTopLevelStatements = query.QueryKind == QueryLanguage.Statements && query.QueryFileLackedHeader
			&& query.FilePath?.EndsWithOrdinal (".cs", ignoreCase : true) == true
				&& !GetTree().GetRoot().ChildNodes().Any (n => n is GlobalStatementSyntax);

		var noNest		= false;
		var optimize	= (bool?) null;
		var checkOverflow = false;

		var preProcDirectives = new List <string>();
		
		// The callback returns "//" for each directive it consumes and the line unchanged
		// otherwise. For example, "#LINQPad optimize+ checked+" sets optimize and checkOverflow to
		// true. Matching is substring-based on the lower-cased text, so "nonest" anywhere on the
		// line counts.
		content = CSharpUtil.VisitDirectives (content, line => {
			var l = line.Trim();

			if (l.StartsWith ("#load"))
				return "//";

			if (l.StartsWith ("#LINQPad")) {
				var directives = l.Substring ("#LINQPad".Length).ToLowerInvariant();

				if (directives.Contains ("nonest"))
					noNest = true;

				// The optimize flags are else-ifs; "checked+" is tested on its own, so it is honoured
				// alongside an optimize flag on the same directive line.
				if (directives.Contains ("optimize+"))
					optimize = true;
				else if (directives.Contains ("optimize-"))
					optimize = false;

				if (directives.Contains ("checked+"))
					checkOverflow = true;

				return "//";
			}

			// For plain .cs files, #define and #undef stay in the source. Otherwise they are
			// collected for GetPreamble, and "#define nonest" also sets noNest.
			if (!csFileWithoutTopLevelStatements && l.StartsWith ("#define")) {
				preProcDirectives.Add (line); // Define directives, like load directives, are hoisted to the outer level

				if (l.Substring ("#define".Length).Trim().ToLowerInvariant() == "nonest")
					noNest = true;

				return "//";
			}
			
			if (!csFileWithoutTopLevelStatements && l.StartsWith ("#undef")) {
				preProcDirectives.Add (line); // Undef directives, like load directives, are hoisted to the outer level
				return "//";
			}

			return line;
		});

		if (content != query.Source) tree = null;

		if (query.QueryKind != QueryLanguage.Expression) {
			// We chop out code in "#region private::"
		
			var privateRegions = new PrivateRegionWalker();
			
			privateRegions.Visit (GetTree().GetRoot());

			// RemovePrivateRegions blanks the lines rather than deleting them, so later code keeps
			// its line numbers.
			if (privateRegions.LineRangesToRemove.Any()) {
				content = PrivateRegionWalker.RemovePrivateRegions (content, privateRegions.LineRangesToRemove);
				tree = null;

				// Only names made solely of letters, digits and underscores get an empty
				// declaration, so a dotted name such as A.B is skipped.
				if (query.QueryKind == QueryLanguage.Program) {
					// The compiler won't contain the extra namespaces that we're adding as part of the export, so let's fake them up
					content += "\r\n\r\n" + string.Join ("\r\n",
						query.AdditionalNamespaces
							.Where (n => n.All (c => char.IsLetterOrDigit(c) || c == '_'))
							.Select (n => $"namespace {n} {{ }}"));
				}
			}
		}

		// This path externalizes the whole file and sets no SourceToInject or HookMethods.
		if (csFileWithoutTopLevelStatements) {
			// Chop out assembly- and module-level attributes
	
			var assemblyOrModuleAttributes = GetTree().GetRoot().DescendantNodes()
				.OfType <AttributeListSyntax>()
				.Where (a => a.DescendantTokens().Any (t => CSharpExtensions.Kind (t) == SyntaxKind.AssemblyKeyword || CSharpExtensions.Kind (t) == SyntaxKind.ModuleKeyword))
				.ToArray();

			// KeepDirectives preserves any directive trivia attached to the removed attribute
			// lists. With no such attributes, the content is returned unchanged.
			var strippedContent = assemblyOrModuleAttributes.Any() ? GetTree().GetRoot().RemoveNodes (assemblyOrModuleAttributes, SyntaxRemoveOptions.KeepDirectives).ToFullString() : content;

			return new() {
				SourceToExternalize	= strippedContent,
				FilePath			= query.FilePath,
				Query				= query,
				Optimize			= optimize,
				CheckOverflow		= checkOverflow
			};
		}
		else if (query.QueryKind is QueryLanguage.Statements or QueryLanguage.Expression) {
			// The newline before ")" stops a trailing // comment in the expression from swallowing
			// the closing parenthesis.
			if (query.QueryKind == QueryLanguage.Expression)
				content = $"LINQPad.Extensions.Dump({content}\r\n);";

			var err = GetTree().GetDiagnostics().FirstOrDefault (d => d.Severity == DiagnosticSeverity.Error);

			if (err != null)
				content = "".PadRight (err.Location?.GetMappedLineSpan().StartLinePosition.Line ?? 0, '\n').Replace ("\n", "\r\n") + 
					$"#error {"Included query has syntax errors"}: {err}";

			var noCheckPrefix = "\"" + query.FilePath + "\" //#load";
			string importsToInject, sourceToExternalize;

			content = CSharpQueryCompiler.ExtractOuterConstructsForStatements (content, noCheckPrefix, query.FrameworkResolver.MajorMinorString, "\r\n", out importsToInject, out sourceToExternalize);

			// The preamble is only prepended when there is something to externalize.
			if (!string.IsNullOrWhiteSpace (sourceToExternalize))
				sourceToExternalize = GetPreamble (preProcDirectives, importsToInject) + "\r\n" + sourceToExternalize;

			return new() {
				SourceToInject		= $"#line 1 \"{query.FilePath}\" //#load\r\n{content}\r\n",
				SourceToExternalize = sourceToExternalize,
				ImportsToInject     = importsToInject,

				FilePath			= query.FilePath,
				Query				= query,
				Optimize			= optimize,
				HookMethods			= new (queryIndex, false, false, false, false, false, false),
			};
		}
		else {
			// Only a Main declared directly under the root is considered, not one nested in a
			// type.
			var nonPrivateRegionMethod = GetTree().GetRoot().ChildNodes().OfType <MethodDeclarationSyntax>()
				.Where (mds => mds.Identifier.ValueText == "Main")
				.FirstOrDefault();

			if (nonPrivateRegionMethod != null) {
				// Blank out any Main method, preserving line numbers.

				var methodSpan			= nonPrivateRegionMethod.Span;
				var precedingText		= content.Substring (0, methodSpan.Start);
				// A Main spanning four lines contains three '\n' characters and is replaced by
				// three CRLFs, so the code after it stays on the same lines.
				var numToRemove			= content.Substring (methodSpan.Start, methodSpan.End - methodSpan.Start).Count (c => c == '\n');

				var rest				= content.Substring (methodSpan.End);

				content = precedingText + "".PadRight (numToRemove, '\n').Replace ("\n", "\r\n") + rest;
				tree = null;
			}

			// Recomputed after Main is blanked. GetMethod reads this array, so it must be set
			// before the lookups below.
			methods = GetTree().GetRoot().ChildNodes().OfType <MethodDeclarationSyntax>().ToArray();

			// We're going to rewrite any OnXXX and ToDump methods so that they have a query# in the name
			
			var onInitMethod		= GetMethod ("OnInit");
			var onStartMethod		= GetMethod ("OnStart");
			var onFinishMethod		= GetMethod ("OnFinish");
			var onRecycleMethod		= GetMethod ("OnRecycle");
			var hijackMethod		= GetMethod ("Hijack");
			var toDumpMethod		= GetMethod ("ToDump");
			
			// Hijack is left out of this list, so it keeps its name and only its presence is
			// reported in HookMethods.
			var methodsToReplace	= onInitMethod.Coalesce (onStartMethod, onFinishMethod, onRecycleMethod, toDumpMethod);

			if (methodsToReplace.Any()) {
				tree = GetTree().GetRoot().ReplaceNodes (methodsToReplace, (node1, node2) => 
					node2.WithIdentifier (SyntaxFactory.Identifier (node2.Identifier.ValueText + queryIndex))).SyntaxTree;

				// Content is regenerated from the rewritten tree, so tree and content stay in step
				// and no reset is needed.
				content = tree.ToString();
			}
			
			if (!noNest)
				noNest = CSharpQueryCompiler.HasFileModifier (GetTree());

			// A null result from the extractor leaves content as it was.
			content = CSharpQueryCompiler.ExtractOuterConstructsForProgram (content, GetTree(), noNest, "\r\n", out var importsToInject, out var sourceToExternalize) ?? content;

			var classDefinition = GetPreamble (preProcDirectives, importsToInject) + 
				"partial class UserQuery {\r\n#line 1\r\n" + content + "\r\n}" + sourceToExternalize;

			return new() {
				SourceToExternalize	= classDefinition,
				FilePath			= query.FilePath,
				Query				= query,
				Optimize			= optimize,
				HookMethods			= new HookMethods (queryIndex, 
										onInitMethod != null, 
										onStartMethod != null, 
										onFinishMethod != null, 
										onRecycleMethod != null, 
										hijackMethod != null, 
										toDumpMethod != null)
			};
		}
		
		// Lazy cache. Every step that changes content must either set tree to null or assign the
		// matching tree itself.
		SyntaxTree GetTree() => tree ??= CSharpSyntaxTree.ParseText (content, parseOptions);
		
		string GetPreamble (IEnumerable <string> extraPreProcDirectives, string sourceCodeImports = null)
		{
			// All the #defines in the top-level miverix.cs no longer exist here, so we need to add them back

			// Order of preamble is as follows:
			// 1. Preprocessor symbols for the framework and host
			// 2. Preprocessor directives from this file #defines, #undefs
			// 3. Default namespaces for this query
			// 4. Any usings from Data Contexts
			// 5. Any additional namespaces defined on this query
			// 6. Any imports extracted from the source code

			var defines = string.Concat (CSharpProgram.GetPreProcSymbols (query.FrameworkResolver.MajorMinorString, query.AppHost.IsAutomated).Select (s => $"#define {s}\r\n"));

			defines += string.Join ("\r\n", extraPreProcDirectives); // #define and #undef

			// Starts from the default namespaces minus those the query removes, plus LINQPad.
			var ucStrings = new UniqueStringCollection 
				(((IEnumerable <string>) QueryCompiler.DefaultNamespaces).Except (query.NamespacesToRemove).Append ("LINQPad", ignoreCase: false));

			// A static using makes UserQuery's static members usable without qualification.
			ucStrings.Add ("static global::UserQuery");

			if (query.IncludeUncapsulator) {
				ucStrings.Add ("LINQPad.Uncapsulator");
				ucStrings.Add ("static LINQPad.Uncapsulator.TypeUncapsulator");
			}

			var typedDriver	= query.GetDriver (executingCode: true);

			// Driver-specific namespace changes apply only when both a driver and a repository
			// exist.
			if (typedDriver != null && query.Repository != null) {
				ucStrings.RemoveRange (typedDriver.Eval (x => x.GetNamespacesToRemoveInternal (query.Repository)));
				ucStrings.AddRange (typedDriver.Eval (x => x.GetNamespacesToAddInternal (query.Repository)));

				if (query.Repository.DynamicSchema) {
					// Because a dynamic context could bring different namespaces with it
					var info = DataContextManager.Get (query.Repository).CurrentDataContext;

					if (!string.IsNullOrEmpty (info?.DataContextNamespace))
						ucStrings.Add (info.DataContextNamespace);
				}
			}

			ucStrings.AddRange (query.AdditionalNamespaces);

			// Entries already starting with "#" or "using " pass through; any other, such as
			// System.Text, becomes "using System.Text;".
			var namespaces = string.Join ("\r\n", ucStrings.Select (n => n.StartsWith ("#") || n.StartsWith ("using ") ? n : "using " + n + ";").ToArray());

			// Keep outer-most user code from accidentally being in #line 1 preproc section
			var result = $"#line {3000000}\r\n{defines}\r\n{namespaces}\r\n{sourceCodeImports ?? ""}\r\n#line {Math.Min (int.MaxValue, 1000001)}\r\n";

			return result;
		}
		
		// Requires methods to be populated. A name match alone is not enough; the signature must
		// also satisfy HasHookMethodSignature.
		MethodDeclarationSyntax GetMethod (string name)
		{
			return methods.FirstOrDefault (m => m.Identifier.ValueText == name && HasHookMethodSignature (m));
		}
	}

	/// <summary>
	/// Splices content right after the opening brace of a top-level block-bodied Main. If Main is
	/// missing or expression-bodied, source is returned unchanged.
	/// </summary>
	public static string InjectMainMethod (string source, string content, string lineSeparator, string runtimeVersion, int lineOffset, string fakeSourceFile)
	{
		var cst = CSharpSyntaxTree.ParseText (source, CSharpProgram.GetParseOptions (runtimeVersion, true));
		var root = cst.GetRoot();

		// Inject the content at the start of Main()
	
		var mainMethod = root.ChildNodes().OfType <MethodDeclarationSyntax>()
			.Where (mds => mds.Identifier.ValueText == "Main")
			.FirstOrDefault();

		if (mainMethod == null || mainMethod.Body == null)
			return source;

		var preamble = source.Substring (0, mainMethod.Body.SpanStart + 1);

		var res = string.Concat (new[] {
			preamble, 
			lineSeparator, 
			content, 
			lineSeparator,
			$"#line {lineOffset + preamble.Count (c => c == '\n') + 1} \"{fakeSourceFile}\" //LINQPad",
			lineSeparator,
			source.Substring (mainMethod.Body.SpanStart + 1)

		});

		return res;
	}
	
	/// <summary>
	/// A name starting with ToDump needs exactly one parameter and static. Any other hook needs no
	/// parameters and only private, static or unsafe modifiers, so "static void OnInit()" passes
	/// but "public void OnStart()" or an async one fails.
	/// </summary>
	public static bool HasHookMethodSignature (MethodDeclarationSyntax m)
	{
		if (m.Identifier.Text.StartsWith ("ToDump"))
			return m.ParameterList.Parameters.Count == 1 && m.Modifiers.Any (d => d.Text == "static");

		return m.ParameterList.Parameters.Count == 0 && !m.Modifiers.Any (mod => mod.Text is not "private" and not "static" and not "unsafe");
	}
}

/// <summary>
/// Collects the line ranges of "#region private::" blocks. The constructor's StructuredTrivia depth
/// is what makes the walker visit directive trivia at all.
/// </summary>
class PrivateRegionWalker : CSharpSyntaxWalker
{
	/// <summary>
	/// Zero-based pairs from the #region line to the #endregion line, in document order, which
	/// RemovePrivateRegions relies on as it advances through them.
	/// </summary>
	public readonly List <(int StartLine, int EndLine)> LineRangesToRemove = new();

	int _currentNestingLevel;
	/// <summary>
	/// Null outside a private region; otherwise holds the nesting level at which that region
	/// opened.
	/// </summary>
	int? _startPrivateRegionNestingLevel;
	int _startPrivateRegionLine;

	public static string RemovePrivateRegions (string source, List <(int StartLine, int EndLine)> linesToRemove)
	{
		var reader = new StringReader (source);
		var writer = new StringWriter();

		using var rangeEnum = linesToRemove.GetEnumerator();

		rangeEnum.MoveNext();

		var lineNum = -1;
		var copyingRemaining = false;

		while (true) {
			lineNum++;

			var l = reader.ReadLine();

			if (l == null)
				return writer.ToString();

			if (copyingRemaining) {
				writer.WriteLine (l);
				continue;
			}

			// Once past the current range, move to the next. When none remain, every later line is
			// copied verbatim.
			if (lineNum > rangeEnum.Current.EndLine) {
				copyingRemaining = !rangeEnum.MoveNext();

				if (copyingRemaining) {
					writer.WriteLine (l);
					continue;
				}
			}

			if (lineNum < rangeEnum.Current.StartLine)
				writer.WriteLine (l);
			else
				writer.WriteLine();
		}
	}

	public PrivateRegionWalker()
		: base (SyntaxWalkerDepth.StructuredTrivia)
	{
	}

	public override void VisitRegionDirectiveTrivia (RegionDirectiveTriviaSyntax node)
	{
		// Only support one level

		if (!_startPrivateRegionNestingLevel.HasValue) {
			var s = node.ToFullString().Trim();

			// Index 8 skips "#region " so that "#region private:: helpers" yields "private::
			// helpers". The directive's own line becomes the range start, so it is blanked too.
			if (s.Length > 12 && s [8..].Trim().StartsWith ("private::", StringComparison.OrdinalIgnoreCase)) {
				_startPrivateRegionNestingLevel = _currentNestingLevel;
				_startPrivateRegionLine = node.GetLocation().GetLineSpan().EndLinePosition.Line;
			}
		}
		
		// Counted for every region, private or not, so nested regions inside a private one are
		// tracked.
		_currentNestingLevel++;
		
		base.VisitRegionDirectiveTrivia (node);
	}
	
	public override void VisitEndRegionDirectiveTrivia (EndRegionDirectiveTriviaSyntax node)
	{
		// The range closes only when nesting returns to its opening level. For "#region
		// private::", "#region X" and then two #endregion lines, the levels go 0→1→2→1→0, and the
		// range closes on the second #endregion.
		if (--_currentNestingLevel == _startPrivateRegionNestingLevel) {
			_startPrivateRegionNestingLevel = null;
			LineRangesToRemove.Add ((_startPrivateRegionLine, node.GetLocation().GetLineSpan().StartLinePosition.Line));
		}
		
		base.VisitEndRegionDirectiveTrivia (node);
	}
}
