/*
 * Converts one loaded query into the source pieces that a LinqReference carries. The flow is: tool
 * directives are blanked, #LINQPad options and #define/#undef lines are collected, and #region
 * private:: blocks are emptied. The query then takes one of three paths. A plain .cs file is kept
 * almost whole. Statements and expressions are split into injected code and externalized types. A
 * program is wrapped in partial class UserQuery, with Main removed and hook methods renamed by
 * query index. Blanked text keeps every line break, so line numbers in diagnostics still match the
 * user's file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LINQPad.Extensibility.DataContext;
using LINQPad.LanguageServices;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace LINQPad.ExecutionModel
{
	/// <summary>
	/// Stateless helpers; FromQuery holds all per-query state in locals that its local functions
	/// capture.
	/// </summary>
	internal class LinqReferenceResolver
	{
		/// <summary> Turns a UserQuery into a LinqReference. </summary>
		public static LINQPad.LanguageServices.LinqReference FromQuery (QueryCore query, int queryIndex)
		{
			// The flag is true for every kind except Expression, so statement-level constructs
			// parse for statements and programs.
			CSharpParseOptions parseOptions = LINQPad.LanguageServices.CSharpProgram.GetParseOptions (query.FrameworkResolver.MajorMinorString, query.QueryKind != ScriptLanguage.Expression);

			SyntaxTree tree = null;    // Lazily parsed
			string content = query.Source;

			// These flags are set as a side effect of the directive callback below and are read
			// only after it has run.
			bool noNest = false;
			bool? optimize = default;
			bool checkOverflow = false;
			// Collected #define/#undef lines are written again at the top of generated source,
			// since C# accepts them only before the first token.
			List<string> preProcDirectives = [];
			MethodDeclarationSyntax[] methods = null;

			// Caches one parse of content; any change to content must reset tree to null, or later
			// steps read a stale tree.
			SyntaxTree syntaxTreeForSourceContent () => tree ??= CSharpSyntaxTree.ParseText (content, parseOptions);

			// A .cs file without a header and without top-level statements is passed through largely as is.

			bool csFileWithoutTopLevelStatements = query.QueryKind == ScriptLanguage.Statements
				&& query.QueryFileLackedHeader
				&& query.FilePath?.EndsWithOrdinal (".cs", ignoreCase: true) == true
				&& !syntaxTreeForSourceContent().GetRoot().ChildNodes().Any (n => n is GlobalStatementSyntax);

			// A line returned as "//" becomes an empty comment, so the line count is unchanged and
			// later line numbers stay aligned.
			content = CSharpUtil.VisitDirectives (content,
				line => {
					string trimLine = line.Trim();

					// We need to comment out LINQPad directives because they may break the parse; e.g.:
					//
					// #r "System.Runtime"
					// Console.WriteLine (3)
					//
					// would otherwise be seen as one big preprocessor directive (which would swallow Console.WriteLine to boot).
					//
					if (trimLine.StartsWith("#load") || trimLine.StartsWith("#r") && !trimLine.StartsWith("#region") || trimLine.StartsWith("#:")) return "//";

					// #LINQPad options can be sprinkled throughout a script.
					if (trimLine.StartsWith("#LINQPad"))
					{	trimLine = trimLine.Substring (8).ToLowerInvariant();
						// Matches by substring on the lowercased rest of the line. Of optimize+ and
						// optimize-, only the first applies on a given line; checked+ is tested on
						// its own.
						if (trimLine.Contains ("nonest")) noNest = true;
						if      (trimLine.Contains ("optimize+")) optimize = true;
						else if (trimLine.Contains ("optimize-")) optimize = false;
						if (trimLine.Contains ("checked+")) checkOverflow = true;

						return "//";    // Blank out #LINQPad lines.
					}

					// A .cs file without top-level statements keeps its #define/#undef lines in
					// place, because its source passes through unwrapped.
					if (!csFileWithoutTopLevelStatements && trimLine.StartsWith("#define"))
					{	preProcDirectives.Add (line);
						// "#define nonest" also sets noNest, in addition to being kept as a
						// directive.
						if (trimLine.Substring(7).Trim().ToLowerInvariant() == "nonest")  noNest = true;
						return "//";    // Blank out compiler symbol lines.
					}

					if (!csFileWithoutTopLevelStatements && trimLine.StartsWith("#undef"))
					{	preProcDirectives.Add (line);
						return "//";    // Blank out compiler symbol lines.
					}

					if (trimLine.StartsWith("#!")) return "//";    // Shebang line

					return line;
				});

			// The directive pass may have rewritten content, so the cached tree is dropped.
			if (content != query.Source) tree = null;

			// Expression queries skip private-region removal.
			if (query.QueryKind != ScriptLanguage.Expression)
			{
				// Blank out any #region private:: ... #endregion blocks.
				PrivateRegionWalker privReg = new PrivateRegionWalker ();
				privReg.Visit (syntaxTreeForSourceContent().GetRoot());

				if (privReg.LineRangesToRemove.Any())
				{
					// Private regions become blank lines, so the tree must be parsed again.
					content = PrivateRegionWalker.RemovePrivateRegions (content, privReg.LineRangesToRemove);

					tree = null;

					if (query.QueryKind == ScriptLanguage.Program)
					{
						// Adds an empty namespace declaration for each additional namespace made
						// only of letters, digits and '_'. Dotted names are filtered out.
						content += "\r\n\r\n" +
							string.Join ("\r\n", query.AdditionalNamespaces.Where (n => n.All (c => char.IsLetterOrDigit (c) || c == '_'))
													.Select (n => $"namespace {n} {{ }}"));
					}
				}
			}

			if (csFileWithoutTopLevelStatements)
			{
				// It's a C# file without top-level statements. So we have no head or tail.

				string newSource	= content;

				// Strip assembly- and module-level attributes.
				var attributes	= (from a in syntaxTreeForSourceContent().GetRoot().DescendantNodes().OfType<AttributeListSyntax>()
									where a.DescendantTokens().Any (t => Microsoft.CodeAnalysis.CSharp.CSharpExtensions.Kind (t) is
																		SyntaxKind.AssemblyKeyword or SyntaxKind.ModuleKeyword)
									select a).ToArray();

				// KeepDirectives keeps preprocessor directives that are attached to the removed
				// assembly/module attribute lists.
				if (attributes.Any()) newSource = syntaxTreeForSourceContent().GetRoot().RemoveNodes (attributes, SyntaxRemoveOptions.KeepDirectives).ToFullString();

				return new LINQPad.LanguageServices.LinqReference() { SourceToExternalize = newSource, FilePath = query.FilePath, Query = query, Optimize = optimize, CheckOverflow = checkOverflow };
			}
			else if (query.QueryKind is ScriptLanguage.Statements or ScriptLanguage.Expression)
			{
				// For a statement/expression query:

				if (query.QueryKind == ScriptLanguage.Expression)
					content = "LINQPad.Extensions.Dump(" + content + "\r\n);";

				// Only the first error-severity diagnostic is reported.
				Diagnostic errors = syntaxTreeForSourceContent().GetDiagnostics().FirstOrDefault (d => d.Severity == DiagnosticSeverity.Error);

				if (errors != null)
				{
					content = MakeSyntaxError (errors.Location?.GetLineSpan().StartLinePosition.Line ?? 0,
						$"{"#load-ed script has syntax errors"}: {errors}");
				}
				else
				{
					// An #if whose conditional block straddles the outer constructs can't be split apart.

					if (CSharpQueryCompiler.FindConditionalStraddlingOuterConstructs ((CompilationUnitSyntax) syntaxTreeForSourceContent().GetRoot()) is IfDirectiveTriviaSyntax ifStraddleInConstructs)
					{
						content = MakeSyntaxError (ifStraddleInConstructs.GetLocation().GetLineSpan().StartLinePosition.Line,
							"""
							#load-ed script has a #if whose conditional block spans both its type declarations and the code before them, which isn't supported. Move the #if or its #endif so that the block lies entirely on one side or the other.
							""");
					}
				}

				// The file path in quotes, followed by a //#load marker, is handed to the
				// extraction.
				string extScriptRefId = $@"""{query.FilePath}"" //#load";

				// Returns the code to inject. Through out parameters it also gives the imports and
				// the text to externalize.
				content = CSharpQueryCompiler.ExtractOuterConstructsForStatements (content, extScriptRefId,
					query.FrameworkResolver.MajorMinorString, /* lineSeparator */ "\r\n", out string importsToInject, out string sourceToExternalize);

				// The symbol and import header is prefixed only when something was externalized.
				if (!string.IsNullOrWhiteSpace (sourceToExternalize))
					sourceToExternalize = preProcSymbolsAndDirectives (preProcDirectives, importsToInject) + "\r\n" + sourceToExternalize;

				return new LINQPad.LanguageServices.LinqReference()
				{
					SourceToInject = $"#line 1 \"{query.FilePath}\" //#load\r\n{content}\r\n",
					SourceToExternalize = sourceToExternalize,
					ImportsToInject = importsToInject,
					FilePath = query.FilePath,
					Query = query,
					Optimize = optimize,
					HookMethods = new (queryIndex, false, false, false, false, false, false)
				};
			}
			else
			{
				// Look for and remove a Main method declared at the top-level.

				MethodDeclarationSyntax Main =
					(from mds in (syntaxTreeForSourceContent()).GetRoot().ChildNodes().OfType<MethodDeclarationSyntax>()
						where mds.Identifier.ValueText == "Main"
						select mds).FirstOrDefault();

				// Main.Span excludes trivia, so comments around Main survive.
				if (Main is not null)
				{
					// First, we must preserve new-lines within Main.

					// Then we can blow it away.

					TextSpan mainSpan	= Main.Span;
					// Main's text is swapped for as many line breaks as it held. For example, a
					// Main spanning five lines holds four '\n' and becomes four "\r\n", which
					// keeps later lines at the same numbers.
					string	before		= content.Substring (0, mainSpan.Start);
					int	newLinesCount	= content.Substring (mainSpan.Start, mainSpan.End - mainSpan.Start).Count (c => c == '\n');
					string	after		= content.Substring (mainSpan.End);

					content = before + "".PadRight (newLinesCount, '\n').Replace ("\n", "\r\n") + after;
					tree = null;
				}

				// Look for hook methods that we might call:

				methods = (syntaxTreeForSourceContent()).GetRoot().ChildNodes().OfType<MethodDeclarationSyntax>().ToArray();

				// findHook reads methods, so methods must be filled first. Each hook is the first
				// top-level method with that exact name that passes HasHookMethodSignature, or
				// null if none does.
				MethodDeclarationSyntax Init	= findHook ("OnInit"),
										Start	= findHook ("OnStart"),
										Stop	= findHook ("OnFinish"),
										Recycle	= findHook ("OnRecycle"),
										Hijack	= findHook ("Hijack"),
										ToDump	= findHook ("ToDump");

				MethodDeclarationSyntax[] hooks = LinqExtensions.Coalesce (Init, new[] { Start, Stop, Recycle, ToDump });

				// Each node in hooks is renamed by appending queryIndex, so with queryIndex 2
				// OnInit becomes OnInit2. This lets several loaded files each declare the same
				// hook.
				if (hooks.Any())
				{
					// Replace the hook methods with copies whose names carry the query index.

					tree = syntaxTreeForSourceContent().GetRoot().ReplaceNodes (hooks, (node1, node2)
						=> node2.WithIdentifier (SyntaxFactory.Identifier (node2.Identifier.ValueText + queryIndex))).SyntaxTree;

					// tree is taken from the rewritten root and content is its text, so the two
					// stay in step without a new parse.
					content = tree.ToString();
				}

				// Respect settings:

				if (!noNest) noNest = CSharpQueryCompiler.HasFileModifier (syntaxTreeForSourceContent());

				// Lift out what can't live inside the partial UserQuery class.

				content = CSharpQueryCompiler.ExtractOuterConstructsForProgram (content, syntaxTreeForSourceContent(), noNest, /* lineSeparator */ "\r\n",
					out string importsToInject, out string sourceToExternalize) ?? content;

				// Compose:

				string src = preProcSymbolsAndDirectives (preProcDirectives, importsToInject) +
					"partial class UserQuery {\r\n" +
					"#line 1\r\n" +
					content +
					"\r\n}" + sourceToExternalize;

				// All program source is externalized. The HookMethods flags record which renamed
				// hooks exist for the caller to invoke.
				return new LINQPad.LanguageServices.LinqReference()
				{
					SourceToExternalize = src,
					FilePath = query.FilePath,
					Query = query,
					Optimize = optimize,
					HookMethods = new (queryIndex, (Init is not null), (Start is not null), (Stop is not null), (Recycle is not null), (Hijack is not null), (ToDump is not null))
				};
			}

			// Methods

			MethodDeclarationSyntax findHook (string name) =>
				(from m in methods
					where
						m.Identifier.ValueText == name &&
						HasHookMethodSignature (m)
					select m).FirstOrDefault();

			// Builds the header: framework preprocessor symbols, the collected directives, using
			// lines, and finally the imports extracted from the source.
			string preProcSymbolsAndDirectives (IEnumerable<string> extraPreProcDirectives, string sourceCodeImports = null)
			{
				// The #define lines must come before the using lines, because C# rejects #define
				// after any token.
				string symbols = string.Concat (CSharpProgram.GetPreProcSymbols (query.FrameworkResolver.MajorMinorString, query.AppHost?.IsAutomated == true)
					.Select (s => "#define " + s + "\r\n"));

				symbols += string.Join ("\r\n", extraPreProcDirectives);

				// Default namespaces, minus the query's removed ones, plus LINQPad.
				UniqueStringCollection namespaces = new UniqueStringCollection (QueryCompiler.DefaultNamespaces (query).Except (query.NamespacesToRemove).Append ("LINQPad"));
				// The static import makes UserQuery's static members usable without qualification.
				namespaces.Add ("static global::UserQuery");

				if (query.IncludeUncapsulator)
				{
					namespaces.Add ("LINQPad.Uncapsulator");
					namespaces.Add ("static LINQPad.Uncapsulator.TypeUncapsulator");
				}

				DriverProxy driver = query.GetDriver (true);

				// Driver-specific namespace changes apply only when there is both a driver and a
				// repository.
				if (driver != null && query.Repository != null)
				{
					namespaces.RemoveRange (driver.Eval (x => x.GetNamespacesToRemoveInternal (query.Repository), true));
					namespaces.AddRange (driver.Eval (x => x.GetNamespacesToAddInternal (query.Repository), true));

					if (query.Repository.DynamicSchema)
					{
						DataContextInfo dcInfo = DataContextManager.Get (query.Repository).CurrentDataContext;
						if (!string.IsNullOrEmpty (dcInfo?.DataContextNamespace))
							namespaces.Add (dcInfo.DataContextNamespace);
						else if (AppHost.Instance?.IsAutomated == true)
							namespaces.Add ("LINQPad.User");
					}
					else
					{
						string customTypeName = query.Repository.CustomTypeName;
						// The namespace part of a dotted custom type name is imported;
						// "Foo.Bar.Ctx" gives "Foo.Bar". A name without a dot adds nothing.
						if (customTypeName != null && customTypeName.Contains ('.'))
							namespaces.Add (customTypeName.Substring (0, customTypeName.LastIndexOf ('.')));
					}
				}

				namespaces.AddRange (query.AdditionalNamespaces);

				// Entries starting with "#" or "using " pass through verbatim. Others are wrapped,
				// so "System.Text" becomes "using System.Text;".
				string imports = string.Join ("\r\n", namespaces
					.Select (n => n.StartsWith ("#") || n.StartsWith ("using ") ? n : "using " + n + ";")
					.ToArray());

				return $"#line 3000000\r\n{symbols}\r\n{imports}\r\n{sourceCodeImports ?? ""}\r\n#line 1000001\r\n";
			}
		}


		// Injects `content` at the start of the body of the Main method in `source`.
		public static string InjectMainMethod (string source, string content, string lineSeparator, string runtimeVersion, int lineOffset, string fakeSourceFile)
		{
			// The tree is parsed only to locate a top-level Main.
			SyntaxTree tree = CSharpSyntaxTree.ParseText (source, LINQPad.LanguageServices.CSharpProgram.GetParseOptions (runtimeVersion,
				/* codeRequiresStatementLevelConstructs */ true));
			SyntaxNode root = tree.GetRoot();

			MethodDeclarationSyntax main =
				(from mds in root.ChildNodes().OfType<MethodDeclarationSyntax>()
					where mds.Identifier.ValueText == "Main"
					select mds).FirstOrDefault();

			// When there is no Main, or Main has an expression body, the source is returned
			// unchanged.
			if (main == null || main.Body == null) return source;

			// part1 runs through the body's opening brace.
			string part1	= source.Substring (0, main.Body.SpanStart + 1);
			int part1NewLines = part1.Count (c => c == '\n');

			return
				part1 + lineSeparator
				+ content + lineSeparator
				+ $"#line {lineOffset + part1NewLines + 1} \"{fakeSourceFile}\" //LINQPad" + lineSeparator
				+ source.Substring (main.Body.SpanStart + 1);
		}

		/// <summary>
		/// Checks whether the specified method declaration has the required signature to be considered a hook method.
		/// </summary>
		public static bool HasHookMethodSignature (MethodDeclarationSyntax m)
		{
			// A static method whose name starts with ToDump and has exactly one parameter
			// qualifies, whatever its other modifiers.
			if (m.Identifier.Text.StartsWith("ToDump") && m.ParameterList.Parameters.Count == 1 &&
				m.Modifiers.Any(c => c.Text == "static"))
			{
				return true;
			}
			// Otherwise the method must be parameterless, with only private, static or unsafe
			// modifiers (or none). A public OnInit() is rejected.
			return	m.ParameterList.Parameters.Count == 0 &&
					!m.Modifiers.Any (mod => mod.Text != "private" && mod.Text != "static" && mod.Text != "unsafe");
        }

		/// <summary>
		/// Pads with line breaks so that the #error sits on the zero-based line given.
		/// </summary>
		internal static string MakeSyntaxError (int line, string message) => "".PadRight (line, '\n').Replace ("\n", "\r\n") + "#error " + message;
    }

	/// <summary>
	/// Walks directive trivia and records the line ranges of top-level private regions. Private
	/// regions nested inside one are absorbed into it.
	/// </summary>
	internal class PrivateRegionWalker : CSharpSyntaxWalker
	{
		/// <summary>
		/// Incremented on every #region and decremented on every #endregion.
		/// </summary>
		private int _currentNestingLevel;
		/// <summary>
		/// The nesting level at which the open private region began; null when none is open.
		/// </summary>
		private int? _startPrivateRegionNestingLevel;
		private int _startPrivateRegionLine;

		/// <summary>
		/// Copies source line by line and writes an empty line for each line inside an inclusive
		/// range. Ranges must be non-empty, ascending and non-overlapping, which the walker's
		/// output satisfies.
		/// </summary>
		public static string RemovePrivateRegions (string source, List<(int, int)> linesToRemove)
		{
			StringReader reader = new StringReader (source);
			StringWriter writer = new StringWriter ();

			using (List<(int, int)>.Enumerator ranges = linesToRemove.GetEnumerator())
			{
				ranges.MoveNext();
				int lineNumber = -1;
				bool done = false;

				while (true)
				{
					lineNumber++;
					string line = reader.ReadLine();
					if (line == null) return writer.ToString();

					if (done)
					{
						writer.WriteLine (line);
						continue;
					}

					// Passing the end of the current range advances to the next one. After the
					// last range, every remaining line is copied verbatim.
					if (lineNumber > ranges.Current.Item2)
					{
						done = !ranges.MoveNext();
						if (done)
						{
							writer.WriteLine (line);
							continue;
						}
					}

					if (lineNumber < ranges.Current.Item1)
						writer.WriteLine (line);
					else
						writer.WriteLine();
				}
			}
		}

		/// <summary>
		/// Zero-based inclusive line ranges, in document order.
		/// </summary>
		public readonly List<(int startLine, int endLine)> LineRangesToRemove = new();

		// We need to visit structured trivia to reach directives:
		public PrivateRegionWalker() : base (SyntaxWalkerDepth.StructuredTrivia) { }


		/// <summary>
		/// Skips the first eight characters ("#region" and a space) and matches "private::"
		/// case-insensitively. For example, "#region private:: keys" matches.
		/// </summary>
		public static bool IsPrivateRegion (RegionDirectiveTriviaSyntax node)
			=> node.ToFullString().Trim() is { Length: > 12 } trimmed && trimmed [8..].Trim().StartsWith ("private::", StringComparison.OrdinalIgnoreCase);


		public override void VisitRegionDirectiveTrivia (RegionDirectiveTriviaSyntax node)
		{
			if (_startPrivateRegionNestingLevel is null)
			{
				if (IsPrivateRegion (node))
				{
					_startPrivateRegionNestingLevel = _currentNestingLevel;
					// The range starts on the line where the #region directive ends.
					_startPrivateRegionLine = node.GetLocation().GetLineSpan().EndLinePosition.Line;
				}
			}

			_currentNestingLevel++;
			base.VisitRegionDirectiveTrivia (node);
		}

		public override void VisitEndRegionDirectiveTrivia (EndRegionDirectiveTriviaSyntax node)
		{
			// The region closes when nesting returns to its starting level. For example, a private
			// region at level 0 with one nested region reaches 2, then 1, then 0 at the second
			// #endregion.
			if (--_currentNestingLevel == _startPrivateRegionNestingLevel)
			{
				_startPrivateRegionNestingLevel = null;
				// The range includes the #endregion line, so that line is blanked too.
				LineRangesToRemove.Add ((_startPrivateRegionLine, node.GetLocation().GetLineSpan().StartLinePosition.Line));
			}

			base.VisitEndRegionDirectiveTrivia (node);
		}
	}
}
