using System.Threading;
using LINQPad.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using QuaneniaSoftware.Text;

namespace LINQPad.LanguageServices;

/// <summary>
/// The C# services of an editor, over the query's program (EditorServiceOptions.UserProgramProvider): the diagnostics as
/// ranges of the editor's text, quick info on the symbol under the pointer, the code fixes at a place (a using directive
/// for a type or name that one of the referenced namespaces holds), the next diagnostic, and the length of the code
/// without its comments and spaces.
/// </summary>
partial class EditorServices
{
	static readonly TimeSpan ProgramTimeout = TimeSpan.FromSeconds (5);

	/// <summary>The diagnostics that offer a namespace to import: a type, or a name, that is not found.</summary>
	static readonly string[] MissingNameIDs = ["CS0246", "CS0103"];

	public bool SupportsCodeChangeSuggestions => Language == EditorLanguage.CSharp && _options.UserProgramProvider != null;

	/// <summary>The program of the editor's text and its snapshot when the program was taken (null but for C#).</summary>
	async Task<(ITextSnapshot Snapshot, RoslynProgram Program)> GetProgramBSync (CancellationToken cancelToken)
	{
		if (!SupportsCodeChangeSuggestions || _options.Editor is not { } editor) return default;
		var snapshot = editor.Document.CurrentSnapshot;
		var program = await Task.Run (() => _options.UserProgramProvider (cancelToken, ProgramTimeout), cancelToken).CAF();
		return (snapshot, program as RoslynProgram);
	}

	/// <summary>The diagnostics (errors and warnings of the query's own text) as ranges of the snapshot.</summary>
	public static List<(TextSnapshotRange Range, SourceDiagnostic Diagnostic)> GetDiagnosticRanges (ITextSnapshot snapshot, IEnumerable<SourceDiagnostic> diagnostics)
	{
		var result = new List<(TextSnapshotRange, SourceDiagnostic)>();
		foreach (var d in diagnostics)
		{
			if (d.Location is not { InActiveQuery: true } l || l.Line < 0 || l.Line >= snapshot.Lines.Count) continue;
			var line = snapshot.Lines[l.Line];
			var start = line.StartOffset + Math.Min (l.Column, line.Length);
			// Without a length (a range over lines), the diagnostic covers the word at its start.
			var end = l.Length is > 0 and var n ? Math.Min (start + n, line.EndOffset) : Math.Max (start, snapshot.GetWordTextRange (start).EndOffset);
			result.Add ((new TextSnapshotRange (snapshot, start, end), d));
		}
		return result;
	}

	/// <summary>The token of the query's text at the position of the editor (through the program's #line mapping).</summary>
	static SyntaxToken? FindToken (SyntaxTree tree, TextPosition position) =>
		tree.GetRoot().DescendantTokens()
			.Where (t => t.GetLocation().GetMappedLineSpan() is var s && s.IsActiveLINQPadQuery() && s.StartLinePosition.Line == position.Line
				&& s.StartLinePosition.Character <= position.Character && position.Character <= s.EndLinePosition.Character)
			.Select (t => (SyntaxToken?)t)
			.FirstOrDefault();

	/// <summary>The declaration of the symbol at the offset (with its summary), as HTML; null when there is none.</summary>
	public static string GetQuickInfo (ITextSnapshot snapshot, RoslynProgram.SemanticData data, int offset)
	{
		if (FindToken (data.MainTree, snapshot.OffsetToPosition (offset)) is not { } token) return null;
		var symbol = LINQPad.UI.AI.AIAgent.FindSymbolForToken (data.GetSemanticModel(), token, false, true, false);
		if (symbol == null) return null;
		var summary = System.Text.RegularExpressions.Regex.Match (symbol.GetDocumentationCommentXml() ?? "", @"<summary>\s*(.*?)\s*</summary>", System.Text.RegularExpressions.RegexOptions.Singleline);
		return System.Net.WebUtility.HtmlEncode (symbol.ToDisplayString (SymbolDisplayFormat.MinimallyQualifiedFormat))
			+ (summary.Success ? "<br/>" + System.Net.WebUtility.HtmlEncode (summary.Groups[1].Value) : "");
	}

	public async Task<Cancellable<object>> GetQuickInfoBSync (int offset, object localEvaluator)
	{
		var (snapshot, program) = await GetProgramBSync (default);
		if (program == null) return new Cancellable<object> (null);
		return GetQuickInfo (snapshot, await program.GetSemanticDataAsync().CAF(), offset);
	}

	/// <summary>
	/// The code fixes of the error at the offset: for a type or name that is not found, a using directive for each
	/// namespace of the compilation that has a public type of that name. Null when there are none.
	/// </summary>
	public static CodeChangeSuggestions GetCodeChangeSuggestions (ITextSnapshot snapshot, Compilation compilation, IEnumerable<SourceDiagnostic> diagnostics, int offset)
	{
		foreach (var (range, diagnostic) in GetDiagnosticRanges (snapshot, diagnostics.Where (d => d.IsError && MissingNameIDs.Contains (d.ID))))
		{
			if (offset < range.StartOffset || offset > range.EndOffset) continue;
			var namespaces = NamespacesOfType (compilation.GlobalNamespace, snapshot.GetSubstring (range.TextRange)).Distinct().Order().ToArray();
			if (namespaces.Length == 0) continue;
			return new CodeChangeSuggestions
			{
				Kind = SuggestionKind.CodeFixError,
				SmartTagOffset = range.StartOffset,
				SmartTagLength = range.Length,
				Suggestions = namespaces.Select (ns => new CodeChangeSuggestion
				{
					Description = $"using {ns};",
					IsNamespace = true,
					Todo = () => new CodeChangeTask { NamespacesToAdd = [ns] }
				}).ToArray()
			};
		}
		return null;
	}

	static IEnumerable<string> NamespacesOfType (INamespaceSymbol ns, string typeName) =>
		(ns.GetTypeMembers (typeName).Any (t => t.DeclaredAccessibility == Microsoft.CodeAnalysis.Accessibility.Public) && !ns.IsGlobalNamespace ? [ns.ToDisplayString()] : Enumerable.Empty<string>())
			.Concat (ns.GetNamespaceMembers().SelectMany (child => NamespacesOfType (child, typeName)));

	/// <summary>The code fixes at the offset of the editor's text (null when there are none); cancelled with the token.</summary>
	public async Task<Cancellable<CodeChangeSuggestions>> GetCodeChangeSuggestionsBSync (int offset, CancellationToken cancelToken = default)
	{
		var (snapshot, program) = await GetProgramBSync (cancelToken);
		if (program == null) return new Cancellable<CodeChangeSuggestions> (null);
		var diagnostics = await program.ParseAsync (cancelToken).CAF();
		if (cancelToken.IsCancellationRequested) return Cancellable<CodeChangeSuggestions>.Cancelled;
		return GetCodeChangeSuggestions (snapshot, (await program.GetSemanticDataAsync().CAF()).Compilation, diagnostics, offset);
	}

	/// <summary>The start of the first diagnostic after the offset (errors, and warnings when asked), else of the first one.</summary>
	public static int? GetNextDiagnosticOffset (IEnumerable<(TextSnapshotRange Range, SourceDiagnostic Diagnostic)> diagnostics, int offset, bool includeWarnings)
	{
		var starts = diagnostics.Where (d => (includeWarnings || d.Diagnostic.IsError) && !d.Diagnostic.IsUnusedSymbol).Select (d => d.Range.StartOffset).Order().ToArray();
		return starts.Length == 0 ? null : starts.FirstOrDefault (s => s > offset, starts[0]);
	}

	public async Task<int?> GetNextDiagnosticOffsetAsync (int offset, bool includeWarnings, CancellationToken cancelToken)
	{
		var (snapshot, program) = await GetProgramBSync (cancelToken);
		if (program == null) return null;
		return GetNextDiagnosticOffset (GetDiagnosticRanges (snapshot, await program.ParseAsync (cancelToken).CAF()), offset, includeWarnings);
	}

	/// <summary>The start of the next error after the offset that has code fixes (wrapping round to the first).</summary>
	public async Task<int?> GetNextFixableCodeChangeOffsetAsync (int offset, CancellationToken cancelToken)
	{
		var (snapshot, program) = await GetProgramBSync (cancelToken);
		if (program == null) return null;
		var diagnostics = await program.ParseAsync (cancelToken).CAF();
		var compilation = (await program.GetSemanticDataAsync().CAF()).Compilation;
		var fixable = GetDiagnosticRanges (snapshot, diagnostics).Where (d => GetCodeChangeSuggestions (snapshot, compilation, [d.Diagnostic], d.Range.StartOffset) != null);
		return GetNextDiagnosticOffset (fixable, offset, false);
	}

	/// <summary>The length of the editor's code without its comments, spaces and line breaks (C#), else of its trimmed text.</summary>
	public int GetTriviaFreeLength ()
	{
		var text = _options.Editor.Document.CurrentSnapshot.Text;
		if (Language != EditorLanguage.CSharp) return text.Trim().Length;
		return CSharpSyntaxTree.ParseText (text, new CSharpParseOptions (kind: SourceCodeKind.Script)).GetRoot().DescendantTokens().Sum (t => t.Span.Length);
	}
}
