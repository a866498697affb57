/*
 * Parse must run first. It splits the source into lines, parses it into a syntax tree, and
 * collects directive groups, private regions, imports and a list of Units whose zero-based line
 * ranges drive everything after it. Callers then decide which Units are kept, or call
 * KeepEverything, and may queue span rewrites in Edits and QualificationEdits. Emit turns the kept
 * Units into per-line keep, cut and inside flags and widens them over whole directive groups. It
 * then renders the same lines three times through different filters. Units, groups, private
 * regions and using ranges all index the same split line array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using LINQPad;
using LINQPad.ExecutionModel;
using LINQPad.LanguageServices;


namespace LINQPad.ExecutionModel.SelfContained
{
    /// <summary>
    /// Parses a query's source into separable Units (namespace and type shells, types, members and the
    /// implicit statements block), collects its directives and imports, and emits the kept lines.
    ///
    /// "Kept" is per line: every kept Unit marks its line range. #if .. #elif .. #else .. #endif and
    /// #region .. #endregion groups are kept whole when a line inside them is kept; groups whose conditions
    /// mention a user define have their directive lines and inactive bodies cut instead. Private regions
    /// are cut when stripping is on (see <see cref="_stripPrivateRegions"/>).
    /// </summary>
    class EmbeddedBlock
    {
        public readonly BlockKind Kind;
        public readonly QueryCore Query;
        public readonly string FilePath;
        public string DisplayName => Kind == BlockKind.MyExtensions ? "My Extensions" : Path.GetFileName(FilePath);
        /// <summary>
        /// Every non-word character becomes an underscore, so a file named "my-query 2.linq" gives
        /// "my_query_2".
        /// </summary>
        public string SafeName => Regex.Replace(Path.GetFileNameWithoutExtension(FilePath), @"\W", "_");
        /// <summary>
        /// Starts equal to FilePath and may be reassigned by callers.
        /// </summary>
        public string MergePath { get; set; }
        public string Source { get; private set; }
        /// <summary>
        /// Zero until Parse has split the source.
        /// </summary>
        public int LineCount => _lines?.Length ?? 0;
        public bool HasPrivateRegions { get; private set; }

        /// <summary>
        /// Filled in visiting order, so a shell always comes before the Units nested in it.
        /// </summary>
        public readonly List< Unit> Units = new();
        public Unit StatementsUnit;                             		///Kind == Statements, if any
        public string ExpressionStatement;                      		///for expression queries
        public bool IsCsFile;                                   		///a .cs file without a query header and without top-level statements

        /// <summary>
        /// Holds the names from both #define and #undef lines, so a condition that tests either
        /// kind of name makes its group baked.
        /// </summary>
        public readonly HashSet<string> UserDefines = new(StringComparer.Ordinal);
        public readonly List<string>    SourceImports = [];         	///the file's own using directives
        public readonly List<string>    DirectivesToHoist = [];			///#r / #:
        /// <summary>
        /// Both are set in Parse. IsStatements is false for a .cs file even though its query kind
        /// is Statements.
        /// </summary>
        public bool IsStatements, IsProgram;
        public readonly List<string>    FileLevelDirectives = [];		///#nullable / #pragma warning lines before the first declaration
		public readonly HashSet<string> ExtensionNamespacesNeeded = new(StringComparer.Ordinal);
		public readonly List<(TextSpan Span, string Text)> Edits = []; ///span-level rewrites
		public readonly List<(TextSpan Span, string Text)> QualificationEdits = []; ///namespace qualifications
        /// <summary>
        /// Main is never counted, because Emit never copies its lines.
        /// </summary>
        public bool HasEmittedTopLevelMembers => Units.Any(u => u.Kind == UnitKind.TopLevelMember && !u.IsMain && u.IsEmitted);

        /// <summary>
        /// When false, private regions are still detected and reported through HasPrivateRegions,
        /// but they are treated as ordinary regions.
        /// </summary>
        readonly bool _stripPrivateRegions;
        string[] _lines;
        Microsoft.CodeAnalysis.Text.SourceText _text;
        CompilationUnitSyntax _root;
        readonly List<DirectiveGroup> _groups = new();
        readonly List<(int Start, int End)> _privateRegions = new(); ///inclusive line ranges
        Unit _fileScoped;                               		      ///the file-scoped namespace, if any: it is re-opened as a curly block when emitted
        int  _fileScopedSemicolonColumn;                		      ///column of its terminator
        /// <summary>
        /// Inclusive line ranges. These usings are not Units, so Emit copies them with the header
        /// of the namespace that encloses them.
        /// </summary>
        readonly List<(int Start, int End)> _shellUsingLines = new(); ///namespace usings

		/// <summary>
		/// A top-level method with one of these names is marked as a hook only if
		/// HasHookMethodSignature also accepts its signature.
		/// </summary>
		static readonly HashSet<string> HookNames =
			["OnInit", "OnStart", "OnFinish", "OnRecycle", "Hijack", "ToDump"];

        /// <summary>
        /// Nothing is parsed here. The path is made absolute, so a relative path resolves against
        /// the current directory.
        /// </summary>
        public EmbeddedBlock(BlockKind kind, QueryCore query, string filePath, bool stripPrivateRegions)
        {
            Kind     = kind;
            Query    = query;
            FilePath = Path.GetFullPath(filePath);
            MergePath = FilePath;
            _stripPrivateRegions = stripPrivateRegions;
        }

        /// Expression queries become a single Dump statement; anything else is parsed and split into
        /// Units, with its directives and imports collected.
        public void Parse(string runtimeVersion)
        {
            // A null source is treated as empty, which splits into a single empty line.
            Source = Query.Source ?? "";
            _lines = SplitLines(Source);

            // An expression query builds no tree and _root stays null, which Emit tests for in
            // order to return only the Dump statement.
            if (Query.QueryKind == ScriptLanguage.Expression)
            {
                // The CRLF before the closing parenthesis puts it on its own line, so a trailing
                // line comment in the source cannot swallow it.
                ExpressionStatement = "LINQPad.Extensions.Dump (" + Source.Trim() + "\r\n);";
                return;
            }

            var tree = CSharpSyntaxTree.ParseText(Source, CSharpProgram.GetParseOptions(runtimeVersion, Query.QueryKind != ScriptLanguage.Statements, null), cancellationToken: default);
            _root = (CompilationUnitSyntax) tree.GetRoot();
            _text = tree.GetText();

            // All four conditions must hold. A headerless "Util.cs" that holds only a class is a
            // .cs file, but one top-level statement turns it back into a statements query.
            IsCsFile   = Query.QueryKind == ScriptLanguage.Statements && Query.QueryFileLackedHeader
                      && FilePath.EndsWithOrdinal(".cs", true)
                      && !_root.Members.Any(m => m is GlobalStatementSyntax);
            IsStatements = Query.QueryKind == ScriptLanguage.Statements && !IsCsFile;
            IsProgram = Query.QueryKind == ScriptLanguage.CSharpProgram;

            // The order matters. CollectDirectives fills _privateRegions, and AddUnit reads that
            // list during BuildUnits to set Excluded.
            CollectDirectives();
            CollectImports();
            BuildUnits();
        }

        /// <summary>
        /// Splits on LF and removes one trailing CR from each line, so CRLF and LF sources index
        /// alike. For example, "a\r\nb\n" gives "a", "b" and "".
        /// </summary>
        static string[] SplitLines(string s)
		{
			var lines = s.Split('\n');
			for (int i = 0; i < lines.Length; i++) if (lines[i].EndsWith('\r')) lines[i] = lines[i][..^1];
			return lines;
		}

        /// <summary>
        /// The position is clamped into the text, so an end offset or an out-of-range value still
        /// maps to a valid zero-based line.
        /// </summary>
        int LineOf(int position) => _text.Lines.GetLinePosition (Math.Clamp (position, 0, _text.Length)).Line;

        // ---- directives -------

        void CollectDirectives()
        {
            // Walks every directive in source order.
            for (var d = _root.GetFirstDirective(); d != null; d = d.GetNextDirective())
            {
                // Directives inside a branch that is not taken form no group of their own. Their
                // lines fall inside the enclosing group's inactive range.
                if (!d.IsActive) continue;     // inside an inactive branch

                switch (d)
                {
                    case DefineDirectiveTriviaSyntax def:
                        UserDefines.Add(def.Name.ValueText);
                        continue;
                    case UndefDirectiveTriviaSyntax undef:
                        UserDefines.Add(undef.Name.ValueText);
                        continue;

                    case IfDirectiveTriviaSyntax iff:             // group heads are reached via their #if
                        // GetRelatedDirectives gives the #if together with its #elif, #else and
                        // #endif, so each conditional chain becomes one group.
                        _groups.Add(DirectiveGroup.Conditional(this, iff.GetRelatedDirectives()));
                        continue;

                    case RegionDirectiveTriviaSyntax reg:
                        var related = reg.GetRelatedDirectives();
                        // The region is paired with the last #endregion among its related
                        // directives.
                        var endregion = related.OfType<EndRegionDirectiveTriviaSyntax>().LastOrDefault();
                        if (endregion == null) continue;      // unterminated
                        var bLine = LineOf(reg.SpanStart);
                        var eLine = LineOf(endregion.SpanStart);
						// This test decides whether the range goes to the list of regions to cut
						// or becomes an ordinary group that is kept whole.
						var priv = PrivateRegionWalker.IsPrivateRegion (reg);
						HasPrivateRegions |= priv;
						if (priv && _stripPrivateRegions)
							_privateRegions.Add ((bLine, eLine));
						else
							_groups.Add (DirectiveGroup.Region (bLine, eLine));
                        continue;

                    case NullableDirectiveTriviaSyntax or PragmaWarningDirectiveTriviaSyntax:
                        if (!IsFileLevel(d)) continue;
                        FileLevelDirectives.Add(_lines[LineOf(d.SpanStart)].Trim());
                        continue;
                }
            }

            // #r and #: lines anywhere in the source are collected for hoisting
            CSharpUtil.VisitDirectives(Source, line =>
            {
                // The prefixes are matched exactly, so "#region" or "#if" are never taken. The
                // line is returned unchanged and is collected here, not removed.
                var t = line.TrimStart();
                if (t.StartsWith("#r ") || t.StartsWith("#r\t") || t.StartsWith("#r:") || t.StartsWith("#:")) DirectivesToHoist.Add(line.Trim());
                return line;
            });
        }

        /// <summary>
        /// With no members at all, every directive counts as file-level.
        /// </summary>
        bool IsFileLevel(DirectiveTriviaSyntax d) => _root.Members.Count == 0 || d.SpanStart < _root.Members[0].SpanStart;

        void CollectImports()
		{
			// Only compilation-unit usings are collected here. Usings inside a namespace are
			// tracked as line ranges in VisitMember.
			foreach (var u in _root.Usings) SourceImports.Add(ImportString(u));
		}
		
        ///The imported namespace or type of a using directive; an alias comes back as a whole using
        ///directive, a static import prefixed with "static ".
        public static string ImportString (UsingDirectiveSyntax u)
        {
            // "using System.Text;" gives "System.Text", "using static System.Math;" gives "static
            // System.Math", and "using IO = System.IO;" is returned whole.
            var target = u.NamespaceOrType.ToString();
            if (u.Alias != null) return $"using {u.Alias.Name.Identifier.ValueText} = {target};";
            return u.StaticKeyword.IsKind (SyntaxKind.StaticKeyword) ? "static " + target : target;
        }

        /// The namespaces the emitted block imports: a .cs file's own usings; otherwise the query's default
        /// namespaces (minus those removed) plus LINQPad, its additional namespaces and the file's usings.
        public IEnumerable< string> HeaderImports()
        {
            // A .cs file gets only its own usings, without duplicates. No default namespaces are
            // added.
            if (IsCsFile) return SourceImports.Distinct();
            // The order is the defaults without the removed ones, then the additional namespaces,
            // then the file's own usings.
            var imports = new UniqueStringCollection (
                QueryCompiler.DefaultNamespaces (Query).Except (Query.NamespacesToRemove).Append ("LINQPad"));
            imports.AddRange (Query.AdditionalNamespaces);
            imports.AddRange (SourceImports);
            return imports;
        }

        // ---- units -------

        void BuildUnits()
        {
            // In a statements query, the top-level code before the first namespace, type or
            // delegate becomes a single Unit.
            if (IsStatements)
            {
                var members = _root.Members;

                // Everything before the first outer construct is the implicit Main body
                var body = members.TakeWhile(m => !IsOuterConstruct(m)).ToArray();
                // The Unit's Node is the first of these members. Its range runs from that member's
                // start line to the last member's end line.
                if (body.Any()) StatementsUnit = AddUnit(new Unit { Kind = UnitKind.Statements, Node = body[0],
                                                                    Name = "<statements>", StartLine = StartLineOf(body[0]), EndLine = EndLineOf(body[^1]) });

                // Global statements after the first outer construct are visited as well, and
                // VisitMember ignores them.
                foreach (var m in members.SkipWhile(m => !IsOuterConstruct(m))) VisitMember(m, parent: null);
            }
            else
                foreach (var m in _root.Members) VisitMember(m, parent: null);
        }

        static bool IsOuterConstruct(SyntaxNode n) =>
            n is BaseNamespaceDeclarationSyntax or BaseTypeDeclarationSyntax or DelegateDeclarationSyntax;

        /// <summary>
        /// memberLevel is true only for members of static classes and extension blocks. Members of
        /// other types are never visited, because those types stay atomic.
        /// </summary>
        void VisitMember(MemberDeclarationSyntax m, Unit parent, bool memberLevel = false)
        {
            switch (m)
            {
                case NamespaceDeclarationSyntax ns:
                    {
                        // The shell runs from the namespace header to the line of its closing
                        // brace.
                        var shell = AddShell(ns, parent, ns.Name.ToString(), ns.OpenBraceToken, ns.CloseBraceToken);
                        shell.IsNamespace = true;
                        // Inclusive line ranges, which Emit later matches against this shell's
                        // braces.
                        foreach (var u in ns.Usings) _shellUsingLines.Add((LineOf(u.SpanStart), EndLineOf(u)));
                        foreach (var member in ns.Members) VisitMember(member, shell);
                    }
                    break;

                case FileScopedNamespaceDeclarationSyntax ns:
                    {
                        // A file-scoped namespace ends its header at the semicolon. It has no
                        // close line, so its EndLine is the node's last line.
                        var shell = AddShell(ns, parent, ns.Name.ToString(), ns.SemicolonToken, null);
                        shell.IsNamespace = true;
                        _fileScoped = shell;                             // remembered for the reopen in Emit
                        // The semicolon's column within its own line, which
                        // OpenFileScopedNamespace uses to turn "namespace X;" into "namespace X
                        // {".
                        _fileScopedSemicolonColumn = ns.SemicolonToken.SpanStart - _text.Lines[shell.HeaderEndLine].Start;
                        foreach (var u in ns.Usings) _shellUsingLines.Add((LineOf(u.SpanStart), EndLineOf(u)));
                        foreach (var member in ns.Members) VisitMember(member, shell);
                    }
                    break;

                case ExtensionBlockDeclarationSyntax ee:
                    // An extension block is split like a static class, each member becoming a
                    // Member Unit under this shell.
                    var ebShell = AddShell(ee, parent, "extension", ee.OpenBraceToken, ee.CloseBraceToken);
                    foreach (var member in ee.Members) VisitMember(member, ebShell, memberLevel: true);
                    break;

                // Only classes with the static modifier are split here. Non-static classes fall
                // through to the atomic case below.
                case ClassDeclarationSyntax extClass when extClass.Modifiers.Any(SyntaxKind.StaticKeyword):
                    {
                        // A static class is split into its members
                        var shellUnit = AddShell(extClass, parent, extClass.Identifier.ValueText, extClass.OpenBraceToken, extClass.CloseBraceToken);
                        foreach (var member in extClass.Members) VisitMember(member, shellUnit, memberLevel: true);
                    }
                    break;

                case BaseTypeDeclarationSyntax or DelegateDeclarationSyntax:
                    // Other types (and partial halves) are atomic
                    AddUnit(new Unit { Kind = UnitKind.Type, Node = m, Parent = parent, Name = NameOf(m),
                                       StartLine = StartLineOf(m), EndLine = EndLineOf(m) });
                    break;

				// These yield no Unit. Statements are grouped in BuildUnits instead.
				case GlobalStatementSyntax or IncompleteMemberSyntax: break;

                default:
                    // A non-type member placed directly under a namespace shell matches neither
                    // branch and gets no Unit.
                    if (memberLevel)
                        AddUnit(new Unit { Kind = UnitKind.Member, Node = m, Parent = parent, Name = NameOf(m),
                                           StartLine = StartLineOf(m), EndLine = EndLineOf(m) });
                    else if (parent == null)                    // top-level member
                    {
                        var unit = new Unit { Kind = UnitKind.TopLevelMember, Node = m,
                                              Name = NameOf(m), StartLine = StartLineOf(m), EndLine = EndLineOf(m) };
                        if (m is MethodDeclarationSyntax method)
                        {
                            // Main is recognised by its name alone, with no signature check.
                            unit.IsMain = method.Identifier.ValueText == "Main";
                            unit.IsHook = HookNames.Contains(method.Identifier.ValueText) && LinqReferenceResolver.HasHookMethodSignature(method);
                        }
                        AddUnit(unit);
                    }
                    break;
            }
        }

        /// <summary>
        /// HeaderEndLine is the line of the opening brace, or of the semicolon for a file-scoped
        /// namespace. closeBrace is null only in that file-scoped case.
        /// </summary>
        Unit AddShell(SyntaxNode node, Unit parent, string name, SyntaxToken headerEnd, SyntaxToken? closeBrace)
        {
            var unit = new Unit {
                    Kind = UnitKind.Shell, Node = node, Parent = parent, Name = name,
                    StartLine = StartLineOf(node), HeaderEndLine = LineOf(headerEnd.SpanStart) };
            unit.CloseLine = closeBrace is SyntaxToken close ? LineOf(close.SpanStart) : null;
            unit.EndLine = unit.CloseLine ?? EndLineOf(node);
            return AddUnit(unit);
        }

        Unit AddUnit(Unit unit)
        {
            unit.Excluded = _privateRegions.Any(r => unit.StartLine >= r.Start && unit.EndLine <= r.End);
            Units.Add(unit);
            return unit;
        }

        int StartLineOf(SyntaxNode node)
        {
            var start = node.SpanStart;

            // Leading comments belong to the Unit, which is then sliced line by line – a comment above a
            // member must go with it
            foreach (var trivium in node.GetFirstToken(includeZeroWidth: true).LeadingTrivia.Reverse())
            {
                if (trivium.IsKind(SyntaxKind.WhitespaceTrivia) || trivium.IsKind(SyntaxKind.EndOfLineTrivia) ||
                    trivium.IsKind(SyntaxKind.SingleLineCommentTrivia) || trivium.IsKind(SyntaxKind.MultiLineCommentTrivia) ||
                    trivium.IsKind(SyntaxKind.SingleLineDocumentationCommentTrivia) || trivium.IsKind(SyntaxKind.MultiLineDocumentationCommentTrivia))
                    start = trivium.SpanStart;
                else break;
            }

            // Leading blank lines are not part of the Unit
            var startLine = LineOf(start);
            var endLine = LineOf(node.SpanStart);
            while (startLine < endLine && _lines[startLine].Trim().Length == 0) startLine++;
            return startLine;
        }

        /// <summary>
        /// Span.End - 1 is the last character of the node. Max guards zero-width nodes, whose end
        /// would otherwise fall before their start.
        /// </summary>
        int EndLineOf(SyntaxNode node) => LineOf(Math.Max(node.SpanStart, node.Span.End - 1));

		/// <summary>
		/// A field is named after its first declarator, so "int a, b;" is named "a". Unlisted kinds
		/// fall back to the SyntaxKind name.
		/// </summary>
		static string NameOf(MemberDeclarationSyntax m) => m switch
		{
			BaseTypeDeclarationSyntax t                 => t.Identifier.ValueText,
			DelegateDeclarationSyntax d                 => d.Identifier.ValueText,
			MethodDeclarationSyntax me                  => me.Identifier.ValueText,
			PropertyDeclarationSyntax p                 => p.Identifier.ValueText,
			EventDeclarationSyntax ev                   => ev.Identifier.ValueText,
			BaseFieldDeclarationSyntax f                => f.Declaration.Variables.FirstOrDefault()?.Identifier.ValueText ?? "",
			ConstructorDeclarationSyntax c              => c.Identifier.ValueText,
			IndexerDeclarationSyntax                    => "this",
			OperatorDeclarationSyntax op                => "operator " + op.OperatorToken.ValueText,
			ConversionOperatorDeclarationSyntax         => "operator",
			_                                           => m.Kind().ToString(),
		};

        public Unit FindUnitAtLine(int line)
        {
            if (line < 0 || line >= LineCount) return null;
            // innermost (smallest) covering Unit wins
            Unit best = null;
            // The comparison is strict, so when two Units have equal sizes the earlier one in
            // Units wins, and that is a shell before its members.
            foreach (var u in Units)
                if (u.Contains(line) && (best == null || u.EndLine - u.StartLine <
                        best.EndLine - best.StartLine))
                    best = u;
            return best;
        }

        /// <summary>
        /// Partial types or overloads can yield several Units with the same name.
        /// </summary>
        public IEnumerable< Unit> UnitsNamed(string name) => Units.Where(u => u.Kind != UnitKind.Shell && u.Kind != UnitKind.Statements && u.Name == name);

        /// <summary>
        /// The column is counted from the start of the line in the original text.
        /// </summary>
        public TextSpan SpanAt(int line, int column, int length) => new(_text.Lines[line].Start + column, length);

        /// <summary>
        /// Compares against the original lines, ordinally. A position outside the text returns
        /// false rather than throwing.
        /// </summary>
        public bool IdentifierAt(int line, int column, string identifier)
            => line >= 0 && line < LineCount && column >= 0 && column + identifier.Length <= _lines[line].Length
            && string.CompareOrdinal(_lines[line], column, identifier, 0, identifier.Length) == 0;

        // ---- pruning -------

        public int CountKept(UnitKind kind) => Units.Count(u => u.Kind == kind && u.IsEmitted && !u.IsMain && (kind != UnitKind.TopLevelMember || Kind != BlockKind.MyExtensions));
        public int CountTotal(UnitKind kind) => Units.Count(u => u.Kind == kind && !u.Excluded && !u.IsMain && (kind != UnitKind.TopLevelMember || Kind != BlockKind.MyExtensions));
        /// <summary>
        /// Excluded Units stay unkept, so private-region members never come back.
        /// </summary>
        public void KeepEverything() {foreach (var u in Units) if (!u.Excluded) u.Kept = true;}

        // ---- emission -------

        ///Renders the kept lines in three parts: the statements, a load block's top-level members, and
        ///the rest. Directive groups: see the class comment.
        public EmittedBlock Emit()
        {
            if (_root == null)
                return new EmittedBlock(ExpressionStatement, "", "");

            var n = _lines.Length;
            var keep = new bool[n];      // Unit-line keep set
            var cut = new bool[n];       // baked-out directive lines and bodies → these lines are deleted
            var inside = new bool[n];    // lines inside a kept Unit: survive blank filtering

            // Span-level rewrites are applied before any line filtering
            var lines = _lines;
            // The edit spans refer to the original Source. The flag arrays stay sized by the
            // original line count n.
            if (Edits.Count > 0 || QualificationEdits.Count > 0)
                lines = SplitLines (ApplyEdits (Source, Edits.Concat (QualificationEdits)));

            var starts = new bool[n];    // first line of a kept Unit

            // Only Units whose IsEmitted is true add lines.
            foreach (var unit in Units.Where(u => u.IsEmitted))
            {
                if (unit.Kind == UnitKind.Shell)
                {
                    // A shell gives only its header lines and its close line. The body lines come
                    // from its child Units.
                    Fill(keep, unit.StartLine, unit.HeaderEndLine);
                    if (unit.CloseLine is int close) keep[close] = true;
                    // Usings must lie strictly between the header and the close brace. A
                    // file-scoped namespace has no close line, so it has no upper bound.
                    if (unit.IsNamespace)
                        foreach (var u in _shellUsingLines)
                            if (u.Start > unit.HeaderEndLine && u.End < (unit.CloseLine ?? int.MaxValue)
                                && !Units.Any(v => v.Parent == unit && v.IsNamespace && u.Start > v.HeaderEndLine && u.End < (v.CloseLine ?? int.MaxValue)))
                                Fill(keep, u.Start, u.End);
                }
                else
                {
                    // These Units skip the separator marking below as well, so Main's lines never
                    // appear in any part.
                    if (unit.Kind == UnitKind.TopLevelMember && (unit.IsMain || Kind == BlockKind.MyExtensions)) continue;

                    Fill(keep, unit.StartLine, unit.EndLine);
                    Fill(inside, unit.StartLine, unit.EndLine);
                }

                starts[unit.StartLine] = true;
            }

            foreach (var g in _groups)
            {
                // Does any line inside the group hold kept code?
                var negotiate = false;
                // Only lines strictly between the first and last directive lines are checked, so
                // kept code on a directive line does not pull in the group.
                for (var l = g.FirstLine + 1; l < g.LastLine && !negotiate; l++) negotiate |= keep[l];
                if (!negotiate) continue;

                // For "#if DEBUG … #else … #endif" with DEBUG not defined in the file, the whole
                // construct is kept as written. After "#define X", a group on "#if X" loses its
                // directive lines and the #else body, leaving only the active code.
                var target = g.Bake ? cut : keep;
                foreach (var l in g.DirectiveLines) target[l] = true;
                foreach (var (start, end) in g.InactiveBranches) Fill(target, start, end);
                if (!g.Bake) starts[g.FirstLine] = true;                    // keeps a separator before the whole construct, not between its parts
            }

            // Private-region lines are cut; their members are excluded as Units above
            foreach (var (start, end) in _privateRegions) Fill(cut, start, end);

            // Reopen the file-scoped namespace as a curly one, unless its header line is dropped
            var fs = _fileScoped;
            // The namespace is reopened only when its header line survives both keep and cut.
            var reopenFileScoped = fs != null && fs.IsEmitted && keep[fs.HeaderEndLine] && !cut[fs.HeaderEndLine];

            bool isStatement(int l) => StatementsUnit != null && StatementsUnit.Contains(l);

            // Outside Load blocks no line counts as a load member, so the middle part is empty.
            bool isLoadMember(int l)
            {
                if (Kind != BlockKind.Load) return false;
                var u = FindUnitAtLine(l);
                return u != null && u.Kind == UnitKind.TopLevelMember;
            }

            // began is true at the start and after a blank line, so runs of blank lines outside
            // Units collapse. A CRLF is inserted before a Unit start only when the original had a
            // blank line between the previously emitted line and it.
            string render(Func<int, bool> filter)
            {
                var b = new StringBuilder();
                var began = true;
                var prevline = -1;
                for (var i = 0; i < n; i++)
                {
                    if (!keep[i] || cut[i] || !filter(i)) continue;
                    var text = lines[i];
                    var blank = text.Trim().Length == 0;
                    if (blank && !inside[i] && began) continue;
                    if (reopenFileScoped && i == fs.HeaderEndLine) text = OpenFileScopedNamespace (text);
                    if (starts[i] && !began && prevline >= 0 && BlankLineBetween (lines, prevline, i)) b.Append("\r\n");
                    b.Append(text).Append("\r\n");
                    began = blank;
                    prevline = i;
                }
                // TrimEnd drops the final CRLF and any trailing blank lines.
                return b.ToString().TrimEnd();
            }

            // The filters are disjoint, so each kept line appears in exactly one part. The brace
            // that closes a reopened file-scoped namespace goes at the end of the third part.
            return new EmittedBlock(render(isStatement),
                                    render(l => !isStatement(l) && isLoadMember(l)),
                                    render(l => !isStatement(l) && !isLoadMember(l)) + (reopenFileScoped ? "\r\n}" : ""));
        }

        /// Is there a blank line between from and to, exclusive?
        static bool BlankLineBetween(string[] lines, int from, int to)
        {
            for (var i = from + 1; i < to; i++) if (lines[i].Trim().Length == 0) return true;
            return false;
        }

        /// <summary>
        /// The stored column is used when the line still has a semicolon there. Otherwise the last
        /// semicolon is used, and "namespace A.B;" becomes "namespace A.B {".
        /// </summary>
        string OpenFileScopedNamespace(string line)
        {
            var column = _fileScopedSemicolonColumn;
            if (column < 0 || column >= line.Length || line[column] != ';') column = line.LastIndexOf(';');
            return column < 0 ? line : line[..column] + " {" + line[(column + 1)..];
        }

        static void Fill(bool[] array, int start, int end)
        {
            // The range is inclusive and clipped to the array, so negative starts or ends past the
            // last line are tolerated.
            for (var i = Math.Max(start, 0); i <= end && i < array.Length; i++) array[i] = true;
        }

        static string ApplyEdits(string source, IEnumerable<(TextSpan Span, string Text)> edits)
        {
            var sb = new StringBuilder(source.Length);
            var prev = 0;
            // Edits are applied in order of their start. One that begins before the end of the
            // previous edit is dropped, so with spans 5–10 and 8–12, only the first applies.
            foreach (var (span, replace) in edits.OrderBy(e => e.Span.Start))
            {
                if (span.Start < prev) continue;
                sb.Append(source, prev, span.Start - prev).Append(replace);
                prev = span.End;
            }
            return sb.Append(source, prev, source.Length - prev).ToString();
        }

        class DirectiveGroup
        {
            public readonly List<int> DirectiveLines = [];
            public int FirstLine, LastLine;
            public readonly List<(int Start, int End)> InactiveBranches = [];
            public bool Bake;                                      // a condition mentions a user define: directive lines and inactive bodies are cut

            /// <summary>
            /// DirectiveLines follows the order of the related directives, so the first and last
            /// entries are the #if and the #endif.
            /// </summary>
            public static DirectiveGroup Conditional(EmbeddedBlock block, IReadOnlyList<DirectiveTriviaSyntax> related)
            {
                var g = new DirectiveGroup();
                foreach (var d in related) g.DirectiveLines.Add(block.LineOf(d.SpanStart));
                g.FirstLine = g.DirectiveLines[0];
                g.LastLine = g.DirectiveLines[^1];

                // Bodies of branches not taken
                for (var i = 0; i < related.Count - 1; i++)
                {
                    // #if, #elif and #else carry BranchTaken, while #endif is last and is never
                    // examined.
                    var taken = related[i] is BranchingDirectiveTriviaSyntax c && c.BranchTaken;
                    var lo = g.DirectiveLines[i] + 1;
                    var hi = g.DirectiveLines[i+1] - 1;
                    if (!taken && lo <= hi) g.InactiveBranches.Add((lo, hi));
                }

                g.Bake = related.Any(d => d switch
                    {
                        IfDirectiveTriviaSyntax    iff => Mentions(iff.Condition, block.UserDefines),
                        ElifDirectiveTriviaSyntax elif => Mentions(elif.Condition, block.UserDefines),
                        _                              => false
                    });

                return g;
            }

            /// <summary>
            /// A region has only its two directive lines. It has no inactive branches and is never
            /// baked.
            /// </summary>
            public static DirectiveGroup Region (int startLine, int endLine)
            {
                var g = new DirectiveGroup { FirstLine = startLine, LastLine = endLine };
                g.DirectiveLines.Add(startLine);
                g.DirectiveLines.Add(endLine);
                return g;
            }

            /// <summary>
            /// Only identifier tokens are compared, so operators and literals in the condition
            /// never match. A null condition is false.
            /// </summary>
            static bool Mentions(ExpressionSyntax condition, HashSet<string> symbols) =>
                condition != null && condition.DescendantTokens().Any(t => t.IsKind(SyntaxKind.IdentifierToken) && symbols.Contains(t.ValueText));
        }
    }
}
