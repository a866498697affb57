namespace LINQPad;

/// <summary>
/// A hyperlink that dumps as a link: to a URI (opened in the browser, or a file:/// URI in the shell), to a
/// query (opened in the program and run), or to an action (run when the link is clicked).
/// </summary>
public class Hyperlinq
{
	public string Uri { get; }
	public string Text { get; }

	/// <summary>The action to run on a click; null for a link to a URI or a query.</summary>
	public Action Action { get; }

	/// <summary>Runs Action on a new thread, so that a long action doesn't block the window.</summary>
	public bool RunOnNewThread { get; }

	/// <summary>The text of a query to open and run; null for a link to a URI or an action.</summary>
	public string Query { get; }
	public QueryLanguage QueryLanguage { get; }

	/// <summary>Closes the query that the link opens once it has run.</summary>
	public bool CloseWhenComplete { get; set; }

	public Hyperlinq (string uri) : this (uri, uri) { }

	public Hyperlinq (string uri, string text)
	{
		Uri = uri;
		Text = text ?? uri;
	}

	public Hyperlinq (Action action, string text, bool runOnNewThread = false)
	{
		Action = action;
		Text = text;
		RunOnNewThread = runOnNewThread;
	}

	public Hyperlinq (QueryLanguage queryLanguage, string query, string text = null)
	{
		QueryLanguage = queryLanguage;
		Query = query;
		Text = text ?? query;
	}

	public override string ToString () => Text ?? "";
}
