using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Formatting;
using Microsoft.CodeAnalysis.Text;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Tagging;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;
using LINQPad.LanguageServices;
using LINQPad.UI.EditorTagging;
using TextRange = QuaneniaSoftware.Text.TextRange;

namespace LINQPad.UI;

/// <summary>The editor services' side of the query editor: caret moves, diagnostics, quick-info sessions and formatting.</summary>
partial class QueryEditor
{
	DiagnosticMarginManager _diagnosticMargin;
	EditorNavigator _navigator;
	QuaneniaSoftware.Text.TextPosition _caretPosition;

	static readonly LINQPad.UI.Lexing.DocumentManager _documentManager = new ();

	/// <summary>Gives the document the language of the query's kind (its lexer, outlining and line commenting): C# and F# the
	/// language services' languages, SQL its language definition's.</summary>
	public void UpdateLanguage ()
	{
		// Indents (as typed or as line commenting rebuilds them) are spaces when the user chose so, and always in F#,
		// which allows no tabs.
		Document.AutoConvertTabsToSpaces = UserOptions.Instance.ConvertTabsToSpaces || QueryControl.Query.QueryKind.IsFSharp ();
		Document.TabSize = UserOptions.Instance.TabSizeActual;
		var kind = QueryControl.Query.QueryKind;
		var key = kind.IsCSharp () ? "CSharp" : kind.IsFSharp () ? "FSharp" : kind.IsSql () ? "Sql" : null;
		if (key == null || Document.Language?.Key == key) return;
		UpdateServices (kind.IsCSharp () ? EditorLanguage.CSharp : kind.IsSql () ? EditorLanguage.TSQLForCSharp : EditorLanguage.PlainText);
		if (key == "Sql")
			Document.Language = new LINQPad.UI.Lexers.SqlSyntaxLanguage ();
		else if (key == "FSharp")
			Document.Language = new LINQPad.UI.Lexers.FSharpSyntaxLanguage (_documentManager);
		else if (key == "CSharp")
		{
			var language = new LINQPad.UI.Lexing.RoslynSyntaxLanguage (key, _documentManager);
			LINQPad.UI.Lexing.LanguageLoaderUI.InitializeLanguage (language, key);
			Document.Language = language;
		}
		else
			Document.Language = LINQPad.UI.Lexing.LanguageLoaderUI.GetLanguage (key);
	}

	/// <summary>The language services of the query's language: C#'s over the query's program, SQL's over its connection.</summary>
	void UpdateServices (EditorLanguage language)
	{
		Services?.Dispose ();
		var qc = QueryControl;
		Services = EditorServices.Create (language, new EditorServiceOptions
		{
			Editor = this,
			RuntimeVersion = () => qc.Query.FrameworkResolver.MajorMinorString,
			GetQueryPath = () => qc.Query.FilePath,
			AddNamespaces = qc.AddNamespaces,
			UserProgramProvider = (cancelToken, timeout) => qc.Query.GetCompiler (false, false)?.Program,
			SchemaProvider = qc.GetSchemaProvider (),
			SupplementarySchemaProvider = qc.GetSupplementarySchemaProvider,
			GetDatabaseDialect = () => qc.Query.Repository?.GetDialect (),
		});
	}

	/// <summary>The margin marks the diagnostics of the query's last compile (where they stand in the editor's text now).</summary>
	public void SetDiagnostics (IEnumerable<SourceDiagnostic> diagnostics)
		=> DiagnosticMargin.Diagnostics = EditorServices.GetDiagnosticRanges (Document.CurrentSnapshot, diagnostics ?? []).Select (d => (d.Range, d.Diagnostic)).ToList ();

	/// <summary>Where the caret was, for navigating back and forward.</summary>
	public EditorNavigator Navigator => _navigator ??= new EditorNavigator (this);

	protected override void OnViewSelectionChanged (QuaneniaSoftware.Windows.Controls.SyntaxEditor.EditorViewSelectionEventArgs e)
	{
		base.OnViewSelectionChanged (e);
		var (previous, current) = (_caretPosition, ActiveView.Selection.CaretPosition);
		_caretPosition = current;
		Navigator.NotifyCaretMoved (previous, current);
		OnCaretMoved ();
	}

	partial void OnCaretMoved ();

	/// <summary>Uncomments the selected lines, or comments them out when none of them was a comment.</summary>
	public void ToggleCommentSelection ()
	{
		var before = Document.CurrentSnapshot;
		QuaneniaSoftware.Windows.Controls.SyntaxEditor.EditorCommands.UncommentLines.Execute (null, this);
		if (Document.CurrentSnapshot == before) QuaneniaSoftware.Windows.Controls.SyntaxEditor.EditorCommands.CommentLines.Execute (null, this);
	}

	/// <summary>The query's diagnostics (set by whoever compiles or parses it), marked over the scroll bar.</summary>
	public DiagnosticMarginManager DiagnosticMargin => _diagnosticMargin ??= new DiagnosticMarginManager (this);

	public int DocumentLength => Document.CurrentSnapshot.Length;

	/// <summary>The quick-info session open on the editor, and the quick info it shows.</summary>
	public QuickInfoSession QuickInfoSession { get; private set; }
	public object QuickInfo { get; private set; }

	/// <summary>Makes the session the editor's one, closing the one before.</summary>
	public void SetQuickInfoSession (QuickInfoSession session, object quickInfo = null)
	{
		if (QuickInfoSession != session) QuickInfoSession?.Close (true);
		QuickInfoSession = session;
		QuickInfo = quickInfo;
	}

	/// <summary>Moves the caret to the offset (selecting that many characters from it), and scrolls it into view, to the
	/// middle of the view when <paramref name="center"/>.</summary>
	public void MoveCaret (int offset, bool scrollIntoView = true, bool center = false, int? selectLength = null)
	{
		offset = Math.Clamp (offset, 0, DocumentLength);
		ActiveView.Selection.CaretOffset = offset;
		if (selectLength > 0) ActiveView.Selection.EndOffset = Math.Min (DocumentLength, offset + selectLength.Value);
		if (scrollIntoView) ActiveView.Scroller.ScrollIntoView (ActiveView.Selection.CaretPosition, center);
	}

	/// <summary>The messages of the diagnostics (errors, and warnings when asked) whose range meets the range; hasAIFix: one
	/// of them is an error that the AI assistant can help with.</summary>
	public string[] GetDiagnosticMessagesAt (TextRange range, bool includeWarnings, out bool hasAIFix)
	{
		var snapshot = Document.CurrentSnapshot;
		var target = new TextSnapshotRange (snapshot, range);
		var found = DiagnosticMargin.Diagnostics
			.Where (d => (includeWarnings || !d.diag.IsWarning) && !d.diag.IsUnusedSymbol)
			.Where (d => d.range.TranslateTo (snapshot) is var r && !r.IsDeleted && r.IntersectsWith (target))
			.Select (d => d.diag)
			.ToArray ();
		hasAIFix = found.Any (d => d.IsError) && QueryControl.ValidateAI (true);
		return found.Select (d => d.LocalizedMessage).Distinct ().ToArray ();
	}

	/// <summary>The indicators (bulbs, breakpoints, diagnostics …) on the line that have a tooltip.</summary>
	public IEnumerable<IIndicatorWithToolTip> GetIndicatorsWithToolTip (int lineIndex)
	{
		var snapshot = Document.CurrentSnapshot;
		return DocumentTagSet.Get (Document).GetTags<ITag> (snapshot)
			.Where (t => t.Tag is IIndicatorWithToolTip && t.SnapshotRange.StartPosition.Line == lineIndex)
			.Select (t => (IIndicatorWithToolTip)t.Tag);
	}

	/// <summary>Formats the range of a C# query's text (Roslyn's formatter over the query's text, as one change).</summary>
	public void FormatCode (int offset, int length)
	{
		if (!QueryControl.Query.QueryKind.IsCSharp ()) return;
		var snapshot = Document.CurrentSnapshot;
		var root = CSharpSyntaxTree.ParseText (snapshot.Text, new CSharpParseOptions (kind: SourceCodeKind.Script)).GetRoot ();
		using var workspace = new AdhocWorkspace ();
		var changes = Formatter.GetFormattedTextChanges (root, new TextSpan (offset, Math.Min (length, snapshot.Length - offset)), workspace);
		if (changes.Count == 0) return;
		var change = snapshot.CreateTextChange (TextChangeTypes.AutoComplete, new QuaneniaSoftware.Text.Implementation.TextChangeOptions { OffsetDelta = TextChangeOffsetDelta.SequentialOnly });
		foreach (var c in changes.OrderBy (c => c.Span.Start)) change.ReplaceText (c.Span.Start, c.Span.Length, c.NewText);
		change.Apply ();
	}

	/// <summary>Selects the name at the caret, for the user to type its new name over.</summary>
	public void RenameSymbol ()
	{
		var word = Document.CurrentSnapshot.GetWordTextRange (CaretOffset);
		MoveCaret (word.StartOffset, true, false, word.Length);
	}
}
