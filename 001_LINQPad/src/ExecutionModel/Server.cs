namespace LINQPad.ExecutionModel;

/// <summary>
/// The query server: the host side of a running query in the query process. This is the smallest form that the
/// charts (017 ChartExtensions, CustomChart) and the explorer grid (017 ExplorerGrid) need; the host's full server is
/// written with RuntimeUIServices. A server takes the thread that creates it as the main query thread. It has no
/// message-loop thread of its own, so work sent to the message-loop thread "if available" runs on the calling thread.
/// Theme-change handlers are held weakly, so a subscribed chart can still be collected. A query's errors go to its
/// error output (standard error here), and a link to a query is handed to the host that opens queries (OpenQueryHandler).
/// </summary>
public class Server
{
	/// <summary>The server of the running query; null when no query runs in this process.</summary>
	public static Server CurrentServer { get; protected set; }

	readonly Thread _mainQueryThread;

	public Server ()
	{
		_mainQueryThread = Thread.CurrentThread;
		CurrentServer = this;
	}

	public bool IsOnMainQueryThread => Thread.CurrentThread == _mainQueryThread;

	/// <summary>Runs action on the message-loop thread, or on the calling thread when there is none.</summary>
	public void RunOnMessageLoopThreadIfAvailable (Action action, bool synchronous) => action ();

	static readonly WeakDelegate<EventHandler> _themeChangedWeak = new ();

	public static event EventHandler ThemeChangedWeak
	{
		add => _themeChangedWeak.Add (value);
		remove => _themeChangedWeak.Remove (value);
	}

	public static event EventHandler ThemeChanged;


	/// <summary>The driver of the query's data context; null for a query without one.</summary>
	public Extensibility.DataContext.DataContextDriver DataContextDriver { get; set; }

	/// <summary>The host's way of opening a query (text, language, close when complete); null when nothing can open queries.</summary>
	public Action<string, QueryLanguage, bool> OpenQueryHandler { get; set; }

	/// <summary>Reports an error of the query to its output; fatal errors end the query's output with it.</summary>
	public void PostError (Exception ex, bool fatal)
	{
		Console.Error.WriteLine ((fatal ? "Fatal: " : "") + ex);
	}

	/// <summary>Opens a query in the program and runs it (a Hyperlinq to a query).</summary>
	public void OpenAndRunQuery (string query, QueryLanguage language, bool closeWhenComplete)
	{
		if (OpenQueryHandler == null) throw new InvalidOperationException ("This process has no host that can open queries.");
		OpenQueryHandler (query, language, closeWhenComplete);
	}
}
