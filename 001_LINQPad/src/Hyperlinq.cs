namespace LINQPad;

/// <summary>
/// A link in the query's output: to a web address or file (Uri), to an action that runs when it is clicked, or to
/// a query that opens (and runs) in the program.
/// </summary>
public class Hyperlinq
{
	public string Uri { get; }
	public string Text { get; }
	public Action Action { get; }
	/// <summary>Runs the action on a thread of its own rather than on the one that shows the link.</summary>
	public bool RunOnNewThread { get; }
	/// <summary>The text of the query that the link opens and runs; null for other links.</summary>
	public string Query { get; }
	public QueryLanguage QueryLanguage { get; }
	/// <summary>Closes the query that the link opened once it has run.</summary>
	public bool CloseWhenComplete { get; }

	public Hyperlinq (string uri, string text = null)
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

	public Hyperlinq (QueryLanguage queryLanguage, string query, string text = null, bool closeWhenComplete = false)
	{
		QueryLanguage = queryLanguage;
		Query = query;
		Text = text ?? query;
		CloseWhenComplete = closeWhenComplete;
	}

	public override string ToString () => Text;
}
