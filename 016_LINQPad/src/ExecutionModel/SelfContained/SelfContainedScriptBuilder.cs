/*
 * Turns a C# script into text edits that copy in its #loaded scripts and, optionally, My
 * Extensions. BuildAsync checks the script kind. BuildCoreAsync then gathers the blocks to embed,
 * compiles the unchanged script as a baseline, and compiles a merged version so
 * ReachabilityAnalyzer can mark which code is used. Each block emits its kept code, BuildEdits
 * turns that text into edits against the original source, and VerifyAsync compiles the edited
 * candidate, counting only errors the baseline didn't have. If new errors appear, it retries in
 * stages: qualifying ambiguous names, then using full imports, then keeping everything. Temporary
 * merge copies go in a shared list that is emptied when the run ends.
 */
using System.Text;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;
using static LINQPad.ExtensionsCore;

namespace LINQPad.ExecutionModel.SelfContained;

using LinqReference = LINQPad.LanguageServices.LinqReference;

/// <summary>
/// Builds the edits that inline a C# script's #loaded scripts and, when <see cref="SelfContainedOptions.EmbedMyExtensions"/>
/// is set, the My Extensions file into the script itself. Only reachable code is kept, and the result is verified to
/// compile no worse than the original script.
/// </summary>
internal class SelfContainedScriptBuilder
{
	/// <summary>
	/// Also used in the annotation that replaces an inlined #load line.
	/// </summary>
	public const string CommandName = "Make Script Self-Contained";

	readonly QueryCore _query;
	readonly SelfContainedOptions _options;
	readonly string _source;
	readonly string _runtime;
	readonly SelfContainedResult _result;
	readonly CompilationUnitSyntax _queryRoot;

	/// <summary>
	/// Null unless My Extensions embedding is on and the file exists and is non-empty; a null here
	/// is filtered out of _blocks.
	/// </summary>
	EmbeddedBlock _myExt;
	List<InlinedLoad> _loads = [];
	EmbeddedBlock[] _blocks = [];
	/// <summary>
	/// Keys (ID|message) of errors the script had before any change; errors found later are
	/// compared against this set, so errors that already existed never count against the result.
	/// </summary>
	HashSet<string> _baselineErrors;
	/// <summary>
	/// Filled from the merged compilation before ImportMinimizer needs it.
	/// </summary>
	MetadataReference[] _references;
	/// <summary>
	/// Temp copies made by MergePathFor; RunAsync removes them in its finally block, whether the
	/// build succeeds, throws or is cancelled.
	/// </summary>
	readonly List<string> _tempFiles = [];

	public static async Task<SelfContainedResult> BuildAsync (QueryCore query, SelfContainedOptions options, CancellationToken cancelToken = default)
	{
		// Only Statements and Program pass; any non-C# kind or a C# Expression throws before any
		// work is done.
		if (!query.QueryKind.IsCSharp() || query.QueryKind == ScriptLanguage.Expression)
			throw new ArgumentException ("Only C# Statements and Program scripts can be made self-contained.");
		if (query.IsMyExtensions)
			throw new ArgumentException ("The 'My Extensions' script cannot be made self-contained.");
		return await new SelfContainedScriptBuilder (query, options).RunAsync (cancelToken).CAF();
	}

	SelfContainedScriptBuilder (QueryCore query, SelfContainedOptions options)
	{
		_query = query;
		_options = options;
		// A null source is treated as empty, so offsets and ApplyEdits always work on a string.
		_source = query.Source ?? "";
		_runtime = query.FrameworkResolver.MajorMinorString;
		// The result starts as the original source with no edits, so an early return gives a
		// result that changes nothing; when My Extensions is embedded, the result also asks for it
		// to be disabled.
		_result = new SelfContainedResult (_source, options) { DisableMyExtensions = options.EmbedMyExtensions };
		// Parsed once with Program or Statements options; PlanHookRenames, CurrentImports and
		// FindStatementInsertionPoint all read this tree.
		_queryRoot = (CompilationUnitSyntax)CSharpSyntaxTree.ParseText (_source,
			LanguageServices.CSharpProgram.GetParseOptions (_runtime, isProgram: query.QueryKind == ScriptLanguage.Program)).GetRoot();
	}

	async Task<SelfContainedResult> RunAsync (CancellationToken cancelToken)
	{
		try
		{
			return await BuildCoreAsync (cancelToken).CAF();
		}
		finally
		{
			foreach (var f in _tempFiles)
				Util.Try (() => File.Delete (f));
		}
	}

	async Task<SelfContainedResult> BuildCoreAsync (CancellationToken cancelToken)
	{
		// If an embedded file can't be resolved, that's a warning, not a hard stop.
		if (_options.EmbedMyExtensions)
			_myExt = OpenMyExtensions (_options.ResolvedMyExtensionsPath);

		// When InlineLoads is off, _loads stays empty and no #load line is edited.
		if (_options.InlineLoads)
			_loads = ResolveLoads();

		// _myExt comes first, then each load's blocks in #load order, with nulls dropped; this
		// order is the order of the emitted regions.
		_blocks = [.. new[] { _myExt }.Concat (_loads.SelectMany (l => l.Blocks)).Where (b => b != null)];
		if (_blocks.Length == 0)
			return _result; // nothing to inline - the outputs are what the script already is

		// Each block is parsed for the target runtime before the analyzer or the emitter reads its
		// units.
		foreach (var b in _blocks)
			b.Parse (_runtime);

		// 1. Baseline: how does this script compile as-is?
		var baseline = await CompileAsync (_query.CloneForAnalysis(), cancelToken).CAF();
		// Only errors are keyed; warnings never count as regressions.
		_baselineErrors = ErrorKeys (baseline.Diagnostics);

		// 2. Everything the script has, merged into it - this compilation supplies the semantic facts for reachability
		var mergedQuery = _query.CloneForAnalysis();
		if (_options.EmbedMyExtensions)
			mergedQuery.DisableMyExtensions = true;
		// My Extensions is merged as if it were #loaded at the top, and the real My Extensions is
		// disabled above so its code isn't present twice; the script's own #load lines already
		// bring in the loaded files.
		mergedQuery.SetSource (_myExt is null ? _source : $"#load \"{MergePathFor (_myExt)}\"\r\n{_source}");
		var merged = await CompileAsync (mergedQuery, cancelToken).CAF();
		// These references include what the loaded blocks bring in, so ImportMinimizer can resolve
		// the embedded code's names.
		_references = merged.Compilation.References.ToArray();

		// 3. Reachability over the merged compilation
		var analyzer = new ReachabilityAnalyzer (merged.Compilation, _blocks);
		analyzer.Run (cancelToken);
		// Must run after the analyzer, because it reads the Kept flags the analyzer sets.
		WarnAboutUnembeddableHelpers();

		// A Statements script can't receive the top-level members of an inlined Program-mode #load, so report that
		// the script must be switched to Program mode instead of producing edits.
		if (_query.QueryKind == ScriptLanguage.Statements &&
			_blocks.FirstOrDefault (b => b.Kind == BlockKind.Load && b.IsProgram && b.HasEmittedTopLevelMembers) is { } needsProgram)
		{
			// Returns before any edits are planned; the first offending block's name is reported
			// as the reason.
			_result.RequiresProgramMode = true;
			_result.RequiresProgramModeBecause = needsProgram.DisplayName;
			return _result;
		}

		// Renames are added to the blocks' edits before Emit, so the emitted text already carries
		// them.
		PlanHookRenames();
		var emitted = Emit();

		// 4. Trim imports to what the emitted code still needs
		var minimalImports = _blocks.ToDictionary (b => b, b => ImportMinimizer.NeededImports (b, emitted[b], _references, _runtime));

		// 5. Verify the candidate compiles no worse than the baseline; escalate on any new error
		var allImports = _blocks.ToDictionary (b => b, b => b.HeaderImports().ToArray());
		// First attempt: trimmed code with minimal imports.
		var verified = await VerifyAsync (emitted, minimalImports, cancelToken).CAF();

		// Repair only rewrites CS0104 ambiguities; it may also narrow minimalImports in place, and
		// when it returns true the blocks are emitted again so the new QualificationEdits take
		// effect.
		if (verified.NewErrors.Length > 0 && TryRepairImportConflicts (verified.NewErrors, analyzer, minimalImports))
		{
			emitted = Emit();
			verified = await VerifyAsync (emitted, minimalImports, cancelToken).CAF();
		}
		// Second stage: the same code, but with every header import of each block, in case
		// trimming dropped a needed namespace.
		if (verified.NewErrors.Length > 0)
			verified = await VerifyAsync (emitted, allImports, cancelToken).CAF();
		if (verified.NewErrors.Length > 0)
		{
			// Last stage: all code kept, qualifications cleared and full imports used. Its result
			// is used even if new errors remain, and those errors are reported.
			foreach (var b in _blocks)
			{
				b.KeepEverything();
				b.QualificationEdits.Clear();
			}
			emitted = Emit();
			verified = await VerifyAsync (emitted, allImports, cancelToken).CAF();
			_result.UsedUntrimmedFallback = true;
		}

		_result.Edits = verified.Edits;
		_result.NamespacesToAdd = verified.NamespacesToAdd;
		// Script-relative line numbers are added only for errors inside the active query.
		_result.NewErrors = [.. verified.NewErrors.Select (Describe)];
		// References and packages are judged against the final verified compilation, not the
		// merged one.
		ComputeReferences (verified.Outcome.Compilation, cancelToken);

		foreach (var b in _blocks)
			_result.Blocks.Add (new SelfContainedResult.BlockSummary (b.DisplayName, b.Kind == BlockKind.MyExtensions,
				b.CountKept (UnitKind.Member) + b.CountKept (UnitKind.TopLevelMember), b.CountTotal (UnitKind.Member) + b.CountTotal (UnitKind.TopLevelMember),
				b.CountKept (UnitKind.Type), b.CountTotal (UnitKind.Type), !String.IsNullOrWhiteSpace (emitted[b].Statements)));

		return _result;
	}

	// ----- My Extensions ---------------------------------------------------

	static EmbeddedBlock OpenMyExtensions (string path)
	{
		// A missing or zero-length file gives null, so no block and no region are produced for My
		// Extensions.
		if (!File.Exists (path) || new FileInfo (path).Length == 0)
			return null;
		var query = new QueryCore { IsLinqReference = true };
		query.Open (path, readOnly: false, reset: false, virtualPath: null, sanitizer: null);
		return new EmbeddedBlock (BlockKind.MyExtensions, query, path, false);
	}

	// My Extensions with private regions is merged through a temporary copy whose 'private::' region markers are removed.
	// If the copy can't be made, the real path is used.
	string MergePathFor (EmbeddedBlock block)
	{
		// #loads, and My Extensions without private regions, merge straight from the real file.
		if (block.Kind != BlockKind.MyExtensions || !block.HasPrivateRegions)
			return block.FilePath;
		var path = Util.Try (() =>
		{
			// A GUID-based name keeps each copy unique in the temp folder.
			var p = Path.GetFullPath (Path.Combine (Path.GetTempPath(), $"LINQPadSelfContained_{Guid.NewGuid():N}.linq"));
			// Example: "  #region private::Helpers" becomes "  #region Helpers"; $1 keeps the
			// indent and "#region ".
			File.WriteAllText (p, PrivateRegionMarker.Replace (File.ReadAllText (block.FilePath), "$1"));
			_tempFiles.Add (p);
			return p;
		});
		// Falls back to the real file when the copy couldn't be made (path is null); MergePath
		// records the path that was used.
		return block.MergePath = path ?? block.FilePath;
	}

	/// <summary>
	/// Multiline makes ^ match at each line start, and [^\S\r\n] is whitespace other than a line
	/// break, so only spaces or tabs may come before #region and at least one must follow it; case
	/// is ignored.
	/// </summary>
	static readonly System.Text.RegularExpressions.Regex PrivateRegionMarker =
		new (@"^([^\S\r\n]*#region[^\S\r\n]+)private::", System.Text.RegularExpressions.RegexOptions.IgnoreCase |
		 System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.Compiled);

	// ----- Query structure: #load line = line item -------------------------

	record InlinedLoad (
		LanguageServices.CSharpUtil.LineInfo Line,
		LinqReference.LoadDirective Directive,
		List<EmbeddedBlock> Blocks);

	List<InlinedLoad> ResolveLoads()
	{
		var lines = new List<(LanguageServices.CSharpUtil.LineInfo Line, LinqReference.LoadDirective Directive)>();
		// The visitor returns each line unchanged; it only collects the lines that parse as #load
		// directives.
		LanguageServices.CSharpUtil.VisitDirectives (_source, li =>
		{
			if (LinqReference.ParseLoadDirectiveLine (li.Line) is { } d)
				lines.Add ((li, d));
			return li.Line;
		});

		var result = new List<InlinedLoad>();
		// Paths are compared case-insensitively after GetFullPath; the script's own path is added
		// first, so a #load of itself is skipped.
		var loadedFiles = new HashSet<string> (StringComparer.OrdinalIgnoreCase);
		if (!String.IsNullOrEmpty (_query.FilePath))
			loadedFiles.Add (Path.GetFullPath (_query.FilePath));

		int virtualCounter = 0;

		foreach (var (li, d) in lines)
		{
			var blocks = new List<EmbeddedBlock>();
			var unresolved = false;

			// One #load line can resolve to several files through a wildcard.
			foreach (var r in LinqReference.ResolveWithWildcard (d, _query.VirtualPath, ++virtualCounter))
			{
				// Any failure abandons the whole line: blocks already gathered for it are
				// discarded and no InlinedLoad is recorded, so the line is left as it was.
				if (r.Error != null || r.Query == null || r.FilePath == null || !File.Exists (r.FilePath))
				{
					_result.Warnings.Add ($"#load \"{d.Path}\" was left as-is: {r.Error?.TrimEnd ('.') ?? "it could not be resolved"}.");
					unresolved = true;
					break;
				}
				// A file that was already reached is inlined once; its #load line still gets an
				// InlinedLoad, possibly with no blocks, so the line is still removed.
				if (!loadedFiles.Add (Path.GetFullPath (r.FilePath)))
					continue; // already inlined by an earlier #load

				blocks.Add (new EmbeddedBlock (BlockKind.Load, r.Query, r.FilePath, stripPrivateRegions: true));
			}

			if (!unresolved)
				result.Add (new InlinedLoad (li, d, blocks));
		}
		return result;
	}

	static async Task<CompileOutcome> CompileAsync (QueryCore q, CancellationToken cancelToken)
	{
		// The analysis compiler is preferred, with a normal compiler as the fallback.
		var compiler = q.GetCompiler (forAnalysis: true, userObject: false)
			?? q.GetCompiler (forAnalysis: false, userObject: false)
			?? throw new InvalidOperationException ("Unable to create a compiler for this script.");

		var parse = await compiler.ParseAsync (cancelToken).CAF();
		if (parse.Program is not LanguageServices.CSharpProgram program)
			throw new InvalidOperationException ("Unexpected compiler for a C# script.");

		var semanticData = await program.GetSemanticDataAsync (cancelToken).CAF();
		// Diagnostics come from the parse result and the compilation from the semantic data.
		return new CompileOutcome (semanticData.Compilation, parse.Diagnostics);
	}

	// ----- Verification ------------------------------------------------------

	record CompileOutcome (Compilation Compilation, LanguageServices.SourceDiagnostic[] Diagnostics);

	/// <summary>
	/// Only errors are included; warnings never affect the comparison.
	/// </summary>
	static HashSet<string> ErrorKeys (IEnumerable<LanguageServices.SourceDiagnostic> diagnostics) =>
		new (diagnostics.Where (d => d.IsError).Select (Key));

	/// <summary>
	/// Keyed by ID and message, not location, so a baseline error that merely moves to another line
	/// after the edits still matches.
	/// </summary>
	static string Key (LanguageServices.SourceDiagnostic d) => d.ID + "|" + d.InvariantMessage;

	static string Describe (LanguageServices.SourceDiagnostic d)
	{
		var line = d.Location?.Line ?? -1;
		return d.Location is { InActiveQuery: true }
			? $"{d.InvariantMessage} (line {line + 1})"
			: d.InvariantMessage;
	}

	record Verified (
		TextEdit[] Edits,
		string[] NamespacesToAdd,
		CompileOutcome Outcome,
		LanguageServices.SourceDiagnostic[] NewErrors);

	async Task<Verified> VerifyAsync (Dictionary<EmbeddedBlock, EmittedBlock> emitted,
		Dictionary<EmbeddedBlock, string[]> imports, CancellationToken cancelToken)
	{
		var edits = BuildEdits (emitted);
		// Namespaces that some block needs and the script doesn't already import; this is the list
		// the user is told to add.
		var namespacesToAdd = _blocks.SelectMany (b => imports[b]).Distinct().Except (CurrentImports()).ToArray();

		var candidate = _query.CloneForAnalysis();
		candidate.SetSource (SelfContainedResult.ApplyEdits (_source, edits));

		// Everything the embedded code needs must be in the compilation for it to compile - imports, packages and references.
		using (candidate.TransactChanges())
		{
			candidate.AdditionalNamespaces = _query.AdditionalNamespaces.Concat (namespacesToAdd).Distinct().ToArray();
			// Packages from the script and from every block are combined, so embedded code that
			// uses a package can bind during verification.
			candidate.NuGetReferences = NuGetPackageRef.Combine (
				_query.NuGetReferences,
				_blocks.SelectMany (b => b.Query.NuGetReferences).ToArray()).ToArray();
			// The FileReferenceComparer union lists a reference shared by several blocks only
			// once.
			candidate.AdditionalReferences = _query.AdditionalReferences
				.Union (_blocks.SelectMany (b => b.Query.AdditionalReferences), FileReferenceComparer.Instance).ToArray();

			if (_options.EmbedMyExtensions)
				candidate.DisableMyExtensions = true;
		}

		var outcome = await CompileAsync (candidate, cancelToken).CAF();
		// Baseline errors are excluded, so the check is "no worse than before", not "error-free".
		var newErrors = outcome.Diagnostics.Where (d => d.IsError && !_baselineErrors.Contains (Key (d))).ToArray();

		return new Verified (edits, namespacesToAdd, outcome, newErrors);
	}

	HashSet<string> CurrentImports()
	{
		// What the script already imports: default namespaces minus removed ones, LINQPad, the
		// query's extra namespaces, and the script's own using directives.
		var set = new HashSet<string> (QueryCompiler.DefaultNamespaces (_query).Except (_query.NamespacesToRemove)) { "LINQPad" };
		set.UnionWith (_query.AdditionalNamespaces);
		set.UnionWith (_queryRoot.Usings.Select (EmbeddedBlock.ImportString));
		return set;
	}

	// ----- Reference/package cleanup ---------------------------------------

	void ComputeReferences (Compilation compilation, CancellationToken cancelToken)
	{
		// File names (without extension) of the assemblies the compiled result actually uses.
		var used = compilation.GetUsedAssemblyReferences (cancelToken).OfType<PortableExecutableReference>()
			.Select (r => Path.GetFileNameWithoutExtension (r.FilePath ?? ""))
			.ToHashSet (StringComparer.OrdinalIgnoreCase);

		// Only the embedded code's references that the compiled result actually uses are added.
		var referencesToAdd = _blocks.SelectMany (b => b.Query.AdditionalReferences).Except (_query.AdditionalReferences, FileReferenceComparer.Instance)
			.Where (r => used.Contains (Path.GetFileNameWithoutExtension (r))).Distinct (FileReferenceComparer.Instance).ToArray();

		if (_options.PortableReferencesOnly)
		{
			// A reference whose path EncodeFolder returns unchanged counts as unportable.
			var unportable = referencesToAdd.Where (r => IO.PathUtil.EncodeFolder (r) == r).ToArray();
			if (unportable.Length > 0)
			{
				var one = unportable.Length == 1;
				_result.Warnings.Add ($"{Quote (unportable.Select (Path.GetFileName).ToArray())} {(one ? "is" : "are")} referenced by a path on this machine, so {(one ? "it was" : "they were")} left out of the copy (publishing the path wouldn't help anyone). The recipient will need to supply {(one ? "it" : "them")}.");
				referencesToAdd = referencesToAdd.Except (unportable, FileReferenceComparer.Instance).ToArray();
			}
		}
		_result.ReferencesToAdd = referencesToAdd;
		// Packages are deduplicated by ID case-insensitively, keeping the first block's entry. A
		// package is skipped if the script already has that ID, and kept only if one of its
		// compilation assemblies is used.
		_result.NuGetsToAdd = [.. _blocks.SelectMany (b => b.Query.NuGetReferences)
			.GroupBy (p => p.ID, StringComparer.OrdinalIgnoreCase).Select (g => g.First())
			.Where (p => !_query.NuGetReferences.Any (q => q.ID.EqualsNoCaseOrdinal (p.ID)))
			.Where (p => Util.Try (() => ReferenceSet.ForNuGetPackages (_runtime, false, [p]).CompilationPaths.Any (a => used.Contains (Path.GetFileNameWithoutExtension (a)))))];
	}

	void WarnAboutUnembeddableHelpers()
	{
		// Top-level members of My Extensions that the analysis kept and that are neither Main nor
		// a hook; they produce only a warning.
		var unembeddable = _myExt?.Units.Where (u => u.Kind == UnitKind.TopLevelMember && u.Kept && !u.IsMain && !u.IsHook).Select (u => u.Name).Distinct().ToArray();
		if (unembeddable is { Length: > 0 })
			_result.Warnings.Add ($"My Extensions defines {Quote (unembeddable)} outside any class; only types and namespaces can be embedded, so code that uses {(unembeddable.Length == 1 ? "it" : "them")} won't compile. Move {(unembeddable.Length == 1 ? "it" : "them")} into a class in My Extensions and run this command again.");
	}

	static string Quote (string[] names) => String.Join (", ", names.Select (n => $"'{n}'"));

	void PlanHookRenames()
	{
		// Names of hook-shaped methods the script already declares, so a #loaded hook can't reuse
		// them.
		var taken = _queryRoot.Members.OfType<MethodDeclarationSyntax>()
			.Where (LinqReferenceResolver.HasHookMethodSignature).Select (m => m.Identifier.ValueText).ToHashSet();

		foreach (var load in _blocks.Where (b => b.Kind == BlockKind.Load))
		{
			foreach (var hook in load.Units.Where (u => u.IsHook && u.IsEmitted))
			{
				// The first claim wins: a hook keeps its name while it is free, and a later load's
				// hook with the same name is renamed.
				if (taken.Add (hook.Name))
					continue;

				// Example: hook H from a load whose SafeName is S becomes H_S.
				var renamed = $"{hook.Name}_{load.SafeName}";
				// The rename targets the identifier span inside the block's own text and is
				// applied when the block is emitted.
				load.Edits.Add ((((MethodDeclarationSyntax)hook.Node).Identifier.Span, renamed));
				_result.Warnings.Add ($"'{hook.Name}' from {load.DisplayName} was renamed to '{renamed}' because the script already defines {hook.Name}, so it no longer runs automatically. Call it from your own {hook.Name} to preserve the behavior.");
			}
		}
	}

	// For each ambiguous reference (CS0104), drops the conflicting namespace from a block's imports where that is safe,
	// and qualifies the block's references to names from that namespace.
	bool TryRepairImportConflicts (LanguageServices.SourceDiagnostic[] newErrors, ReachabilityAnalyzer analyzer,
		Dictionary<EmbeddedBlock, string[]> imports)
	{
		var currentImports = CurrentImports();
		var repaired = false;

		foreach (var e in newErrors.Where (e => e.ID == "CS0104"))
		{
			// Example: "'Timer' is an ambiguous reference between 'System.Threading.Timer' and
			// 'System.Timers.Timer'" yields both full names.
			var match = System.Text.RegularExpressions.Regex.Match (e.InvariantMessage, "is an ambiguous reference between '([^']+)' and '([^']+)'");
			if (!match.Success) continue;

			foreach (var full in new[] { match.Groups[1].Value, match.Groups[2].Value })
			{
				// The namespace is the text before the last dot, so "System.Timers.Timer" gives
				// "System.Timers"; a name without a dot is skipped.
				var dot = full.LastIndexOf ('.');
				if (dot < 0) continue;
				var ns = full[..dot];

				foreach (var block in _blocks)
				{
					// The import is dropped only if the script doesn't import it itself and the
					// block doesn't list it in ExtensionNamespacesNeeded.
					if (imports[block].Contains (ns) && !currentImports.Contains (ns) && !block.ExtensionNamespacesNeeded.Contains (ns))
						imports[block] = imports[block].Where (i => i != ns).ToArray();

					// Each use the analyzer recorded for this block and namespace, still found at
					// its recorded position, becomes global::ns.Name; global:: stops ns from being
					// resolved relative to an enclosing namespace.
					foreach (var qn in analyzer.QualifiableNames.Where (q => q.Block == block && q.Namespace == ns).Where (q => block.IdentifierAt (q.Line, q.Column, q.Identifier)))
					{
						var span = block.SpanAt (qn.Line, qn.Column, qn.Identifier.Length);
						// A span that is already qualified is skipped, so repeated CS0104 errors
						// at one spot add only one edit.
						if (block.QualificationEdits.Any (e => e.Item1 == span)) continue;
						block.QualificationEdits.Add ((span, $"global::{ns}.{qn.Identifier}"));
						repaired = true;
					}
				}
			}
		}
		// Only new qualifications make this true; dropping an import alone leaves it false, and
		// the caller then moves on to full imports.
		return repaired;
	}

	Dictionary<EmbeddedBlock, EmittedBlock> Emit () =>
		_blocks.ToDictionary (b => b, b => b.Emit());

	// ----- Query text edits -------------------------------------------------

	TextEdit[] BuildEdits (Dictionary<EmbeddedBlock, EmittedBlock> emitted)
	{
		var edits = new List<TextEdit>();

		// 1. #load lines: removed, or replaced by an annotation and the directives hoisted from their blocks.
		foreach (var l in _loads)
		{
			// The text runs from StartOffset to EndOffset without its carriage return; the
			// whole-line removal below uses EndOffset + 1 to take the line break as well.
			var lineText = _source[l.Line.StartOffset..l.Line.EndOffset].TrimEnd ('\r');
			var replacementLines = new List<string>();

			if (_options.AnnotateInlinedLoads)
				replacementLines.Add ($"// {lineText.Trim()}  (inlined below by '{CommandName}')");

			// Only blocks that emitted something have their directives moved up.
			foreach (var b in l.Blocks.Where (b => !emitted[b].IsEmpty))
				replacementLines.AddRange (b.DirectivesToHoist);

			// Example: for "#load \"a.linq\"\r\n" with no replacement lines, the removal runs
			// through the "\n"; on a last line with no break, Math.Min stops at the end of the
			// source.
			var removeLength = replacementLines.Count > 0
				? lineText.Length // replace the line's text, keeping its line break
				: Math.Min (l.Line.EndOffset + 1, _source.Length) - l.Line.StartOffset; // the whole line, line break included

			edits.Add (new TextEdit (l.Line.StartOffset, removeLength, String.Join ("\r\n", replacementLines)));
		}

		// 2. My Extensions: there is no '#load' line to replace - its directives go at the start of the script.
		if (_myExt != null && !emitted[_myExt].IsEmpty && _myExt.DirectivesToHoist.Count > 0)
			edits.Add (new TextEdit (0, 0, String.Join ("\r\n", _myExt.DirectivesToHoist) + "\r\n"));

		// 3. The inlined loads' statements: at the start of Main's body for programs, or after the leading directives
		//    and usings otherwise.
		if (_loads.SelectMany (l => l.Blocks).Select (b => new { Block = b, Statements = emitted[b].Statements }).Where (x => !String.IsNullOrWhiteSpace (x.Statements)) is { } statementBlocks && statementBlocks.Any())
		{
			// Each block's statements are headed by a comment naming their source and separated by
			// a blank line.
			var i = String.Join ("\r\n\r\n", statementBlocks.Select (s => $"// Inlined from {s.Block.DisplayName}\r\n{s.Statements}"));

			// Program: inserted right after Main's "{", hence the leading line break. Statements:
			// inserted ahead of the script's first statement, followed by a blank line.
			if (FindStatementInsertionPoint() is { } at)
				edits.Add (new TextEdit (at, 0, _query.QueryKind == ScriptLanguage.Program ? "\r\n" + i : i + "\r\n\r\n"));
			else
			{
				// No Main body to receive the statements: append them to the end of the script and say so.
				_result.Warnings.Add ($"Statements from {Quote (statementBlocks.Select (s => s.Block.DisplayName).ToArray())} were appended to the end of the script because no Main method body was found to receive them.");
				// Only Program scripts reach this, when they have no Main with a block body.
				edits.Add (new TextEdit (_source.Length, 0, "\r\n\r\n" + i));
			}
		}

		// 4. Embedded members/types: appended at the end of the query, each block inside its own '#region', with its
		//    file-level '#nullable' and '#pragma warning disable' directives restored before the '#endregion'.
		var regions = new StringBuilder();
		foreach (var b in _blocks)
		{
			var e = emitted[b];
			if (String.IsNullOrWhiteSpace (e.TopLevelMembers) && String.IsNullOrWhiteSpace (e.Types))
				continue;

			// The first region gets just enough line breaks to leave a blank line after the
			// source; each later region is separated by a blank line.
			regions.Append (regions.Length == 0 ? BlankLineAfter (_source) : "\r\n\r\n");
			regions.Append ($"#region {(b.Kind == BlockKind.MyExtensions ? "Embedded from My Extensions" : $"Inlined from {b.DisplayName}")}\r\n");
			foreach (var directive in b.FileLevelDirectives)
				regions.Append (directive).Append ("\r\n");
			if (!String.IsNullOrWhiteSpace (e.TopLevelMembers))
				regions.Append (e.TopLevelMembers).Append ("\r\n\r\n");
			if (!String.IsNullOrWhiteSpace (e.Types))
				regions.Append (e.Types).Append ("\r\n");
			foreach (var directive in b.FileLevelDirectives.AsEnumerable().Reverse())
				if (directive.StartsWith ("#nullable")) regions.Append ("#nullable restore\r\n");
				else if (directive.StartsWith ("#pragma warning disable")) regions.Append (directive.Replace ("disable", "restore")).Append ("\r\n");
			regions.Append ("#endregion");
		}
		if (regions.Length > 0)
			edits.Add (new TextEdit (_source.Length, 0, regions.ToString()));

		// Sorted by offset, then by length, so at one offset an insertion (length 0) comes before
		// a replacement, for example the My Extensions directives at 0 before a #load edit that
		// starts at 0.
		return [.. edits.OrderBy (e => e.Offset).ThenBy (e => e.Length)];
	}

	// Program: just after the opening brace of Main's body (null if there is none). Otherwise: after the leading
	// directives and usings.
	int? FindStatementInsertionPoint()
	{
		if (_query.QueryKind == ScriptLanguage.Program)
			return _queryRoot.Members.OfType<MethodDeclarationSyntax>().FirstOrDefault (m => m.Identifier.ValueText == "Main")?.Body?.OpenBraceToken.Span.End;

		var directivesEnd = 0;
		LanguageServices.CSharpUtil.VisitDirectives (_source, li =>
		{
			// Each visited directive line overwrites this, so it ends just past the line break of
			// the last directive the visitor reports.
			directivesEnd = Math.Min (li.EndOffset + 1, _source.Length);
			return li.Line;
		});
		// Takes the later of that point and the end of the last using, whose FullSpan includes
		// trailing trivia such as its line break.
		return Math.Max (directivesEnd, _queryRoot.Usings.LastOrDefault()?.FullSpan.End ?? 0);
	}

	static string BlankLineAfter (string text)
	{
		if (String.IsNullOrWhiteSpace (text)) return "";
		int newlines = 0;
		// Walks back over trailing spaces, tabs and carriage returns, counting line feeds and
		// stopping at two or at any other character.
		for (var i = text.Length; i > 0 && newlines < 2; i--)
			if (text[i - 1] == '\n') newlines++;
			else if (text[i - 1] is '\r' or '\t' or ' ') continue;
			else break;
		// Example: "x\r\n" has one line feed, so one more "\r\n" makes a blank line; "x" needs
		// two; "x\r\n\r\n" needs none.
		return newlines == 0 ? "\r\n\r\n" : newlines == 1 ? "\r\n" : "";
	}
}
