using LINQPad.UI.EditorTagging;

namespace LINQPad.UI;

/// <summary>The editor services' side of a query's tab: errors near a line, namespaces that code fixes add, and the output
/// that the AI diff review writes for developers.</summary>
partial class QueryControl
{
	/// <summary>Whether an error that the AI assistant could fix is near the line (within two lines).</summary>
	public bool HasErrorForAINearLine (int lineIndex)
	{
		var snapshot = Editor.Document.CurrentSnapshot;
		return Editor.DiagnosticMargin.Diagnostics.Any (d => d.diag.IsError
			&& d.range.TranslateTo (snapshot) is var r && !r.IsDeleted && Math.Abs (r.StartPosition.Line - lineIndex) <= 2);
	}

	/// <summary>Imports the namespaces (those the query doesn't have yet).</summary>
	public void AddNamespaces (IEnumerable<string> namespaces)
		=> Query.AdditionalNamespaces = [.. Query.AdditionalNamespaces.Union (namespaces)];

	/// <summary>Shows HTML in the results area (added to what is there when <paramref name="append"/>).</summary>
	public void ShowDebugHtml (string html, bool append)
	{
		var text = HtmlText (html);
		ShowResults (append ? _results.Text + text : text, append ? _resultsHtml + html : html);
	}

	/// <summary>The text of HTML: a line for each break, paragraph, block, heading or row.</summary>
	static string HtmlText (string html) =>
		System.Net.WebUtility.HtmlDecode (Regex.Replace (Regex.Replace (html ?? "", "<br ?/?>|</p>|</div>|</h4>|</tr>", "\n"), "<[^>]*>", ""));

	/// <summary>Scrolls the results area by lines, pages or steps sideways (back when not <paramref name="forward"/>), or to its
	/// end (and its left edge).</summary>
	public void ScrollOutput (ScrollAmount amount, bool forward, bool select, bool animate, int count, bool focus)
	{
		for (int i = 0; i < count; i++)
			switch (amount)
			{
				case ScrollAmount.Vertical: if (forward) _results.LineDown (); else _results.LineUp (); break;
				case ScrollAmount.ViewPage: if (forward) _results.PageDown (); else _results.PageUp (); break;
				case ScrollAmount.Horizontal: if (forward) _results.LineRight (); else _results.LineLeft (); break;
			}
		if (amount is ScrollAmount.Bottom or ScrollAmount.BottomLeft) _results.ScrollToEnd ();
		if (amount == ScrollAmount.BottomLeft) _results.ScrollToHorizontalOffset (0);
		if (focus) _results.Focus ();
	}

	/// <summary>Switches a C# query between statements and a program as its text asks: a program whose text is blank
	/// becomes statements, and statements that declare a Main method become a program.</summary>
	public void AutoSwitchToFromProgramMode (bool includeCodeFileIfEditing, bool sqlIfSqlEditor)
	{
		var text = Editor.Document.CurrentSnapshot.Text;
		if (Query.QueryKind == ScriptLanguage.Program && text.Trim ().Length == 0)
			Query.QueryKind = ScriptLanguage.Statements;
		else if (Query.QueryKind is ScriptLanguage.Statements or ScriptLanguage.Expression && HasMainMethod())
			Query.QueryKind = ScriptLanguage.Program;
	}
}
