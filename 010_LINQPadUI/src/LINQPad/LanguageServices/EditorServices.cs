using System.Threading;
using LINQPad.UI;
using QuaneniaSoftware.Text;
using SqlParser;
using SqlParser.Completion;

namespace LINQPad.LanguageServices;

/// <summary>How a completion list was asked for.</summary>
enum MemberListMode
{
	/// <summary>Ctrl+Space (or the Complete Word command): all that fits at the caret.</summary>
	CtrlSpace,
	/// <summary>A member-access character was typed.</summary>
	Dot
}

/// <summary>A change of an editor's text, as the editor reported it (after the view was updated).</summary>
record TextChangeInfo (ITextSnapshot OldSnapshot, ITextSnapshot NewSnapshot, ITextChangeType Type, string TypedText, IReadOnlyList<ITextChangeOperation> Operations);

/// <summary>What the host of an editor tells its language services (the query's mode and paths, the schema, and what to call back).</summary>
class EditorServiceOptions
{
	public CustomSyntaxEditor Editor { get; init; }
	public Func<bool> IsStatementsMode { get; init; }
	public Func<bool> IsProgramMode { get; init; }
	public Func<bool> IsCsFileMode { get; init; }
	public Func<bool> IsSourceGenerated { get; init; }
	public LanguageEditorOptions LanguageOptions { get; init; }
	public Func<string> RuntimeVersion { get; init; }
	public Func<string> GetQueryPath { get; init; }
	public Action ClearNoteBulbIndicator { get; init; }
	/// <summary>Puts a bulb of the kind given on the line (for code fixes).</summary>
	public Action<int, object> SetBulbNoteIndicator { get; init; }
	public Action<IEnumerable<string>> AddNamespaces { get; init; }
	public Action<object> StartAutoAICompletion { get; init; }
	public Action CancelAICompletion { get; init; }
	public Func<bool> AcceptAICompletion { get; init; }
	public Action<bool> OutliningCompleted { get; init; }
	/// <summary>The compiled program of the query (within the timeout), for the C# services.</summary>
	public Func<CancellationToken, TimeSpan, UserProgram> UserProgramProvider { get; init; }
	public ISchemaProvider SchemaProvider { get; init; }
	public Func<ISupplementarySchemaProvider> SupplementarySchemaProvider { get; init; }
	/// <summary>The SQL dialect of the connection ("SQL Server", "SQLite", "PostgreSQL" …), or null.</summary>
	public Func<string> GetDatabaseDialect { get; init; }
}

/// <summary>
/// The language services of an editor. For SQL: the completion list at the caret (tables, columns, keywords … of the
/// connection's schema, from the SQL parser's completion service), shown under the caret; choosing an item replaces the
/// word at the caret. Typing a '.' opens it.
/// </summary>
partial class EditorServices : IDisposable
{
	public readonly EditorLanguage Language;
	readonly EditorServiceOptions _options;
	Popup _popup;
	CancellationTokenSource _cancel;

	EditorServices (EditorLanguage language, EditorServiceOptions options) => (Language, _options) = (language, options);

	public static EditorServices Create (EditorLanguage language, EditorServiceOptions options) => new (language, options);

	public async Task ShowMemberListBSync (MemberListMode mode)
	{
		if (Language != EditorLanguage.TSQLForCSharp || _options.Editor is not { } editor) return;
		_cancel?.Cancel();
		var cancel = _cancel = new CancellationTokenSource();
		var text = editor.Document.CurrentSnapshot.Text;
		var caret = editor.ActiveView.Selection.CaretOffset;
		var result = await GetCompletionsAsync (text, caret, cancel.Token);
		if (cancel.IsCancellationRequested || result.Items.Count == 0) return;

		var wordStart = caret;
		while (wordStart > 0 && (char.IsLetterOrDigit (text[wordStart - 1]) || text[wordStart - 1] is '_' or '@')) wordStart--;
		var list = new ListBox { ItemsSource = result.Items, DisplayMemberPath = nameof (CompletionItem.Label), MaxHeight = 250, MinWidth = 180 };
		void Commit ()
		{
			if (list.SelectedItem is CompletionItem item)
				editor.Document.ReplaceText (TextChangeTypes.AutoComplete, wordStart, editor.ActiveView.Selection.CaretOffset - wordStart,
					string.IsNullOrEmpty (item.InsertText) ? item.Label : item.InsertText);
			Close();
			editor.Focus();
		}
		list.MouseDoubleClick += (_, _) => Commit();
		list.PreviewKeyDown += (_, e) =>
		{
			if (e.Key is Key.Enter or Key.Tab) { e.Handled = true; Commit(); }
			else if (e.Key == Key.Escape) { e.Handled = true; Close(); editor.Focus(); }
		};
		Close();
		_popup = new Popup { Child = list, PlacementTarget = editor.ActiveView.VisualElement, Placement = PlacementMode.Relative, StaysOpen = false, IsOpen = true };
		list.SelectedIndex = 0;
		list.Focus();
	}

	/// <summary>The SQL completions at the caret: from the connection's schema, parsed in its dialect.</summary>
	public Task<CompletionResult> GetCompletionsAsync (string text, int caret, CancellationToken cancelToken = default)
		=> new SqlCompletionService (SqlParserFactory.Create (ToProvider (_options.GetDatabaseDialect?.Invoke())), _options.SchemaProvider).GetCompletionsAsync (text, caret, cancelToken);

	/// <summary>SQL has no parameter lists to show.</summary>
	public Task ShowParamsBSync () => Task.CompletedTask;

	public void NotifyTextChangedLate (TextChangeInfo change)
	{
		if (change.TypedText == ".") ShowMemberListBSync (MemberListMode.Dot).ReportErrors();
		else if (change.TypedText == null || change.TypedText.Any (c => !char.IsLetterOrDigit (c) && c != '_')) Close();
	}

	void Close ()
	{
		if (_popup != null) _popup.IsOpen = false;
		_popup = null;
	}

	static DatabaseProvider ToProvider (string dialect) => dialect switch
	{
		"SQLite" => DatabaseProvider.SQLite,
		"PostgreSQL" => DatabaseProvider.PostgreSQL,
		"MySQL" or "MariaDB" => DatabaseProvider.MySQL,
		"Oracle" => DatabaseProvider.Oracle,
		_ => DatabaseProvider.TSql
	};

	public void Dispose ()
	{
		_cancel?.Cancel();
		Close();
	}
}
