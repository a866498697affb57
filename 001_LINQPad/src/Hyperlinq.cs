namespace LINQPad;

/// <summary>
/// A link in the query's output: to a web address or file (Uri), or to an action that runs when it is clicked.
/// </summary>
public class Hyperlinq
{
	public string Uri { get; }
	public string Text { get; }
	public Action Action { get; }
	/// <summary>Runs the action on a thread of its own rather than on the one that shows the link.</summary>
	public bool RunOnNewThread { get; }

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

	public override string ToString () => Text;
}
