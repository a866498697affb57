/*
 * The query server: the part of the query process that runs the user's query. It is the missing query runtime
 * in its plainest working form: it knows the query's main thread, the thread with a message loop (if the host
 * gave one) and the data-context driver, runs work on the message loop, reports errors to the query's error
 * output, tells the output panels when the query ends, and raises the theme-change events that the UI
 * controls follow.
 */
using LINQPad.Extensibility.DataContext;

namespace LINQPad.ExecutionModel;

class Server
{
	/// <summary>The server of the query that is running (null when none is).</summary>
	public static Server CurrentServer { get; set; }

	/// <summary>The thread that runs the query's code.</summary>
	public Thread MainQueryThread { get; set; }

	/// <summary>The context of the thread that runs a message loop for the query's UI; null when there is none.</summary>
	public SynchronizationContext MessageLoopContext { get; set; }

	public DataContextDriver DataContextDriver { get; set; }

	public bool IsOnMainQueryThread => Thread.CurrentThread == MainQueryThread;

	/// <summary>Runs the action on the message-loop thread and waits for it (on this thread when there is no message loop).</summary>
	public void RunOnMessageLoopThread (Action action)
	{
		var context = MessageLoopContext;
		if (context == null || context == SynchronizationContext.Current)
			action ();
		else
			context.Send (_ => action (), null);
	}

	/// <summary>Runs the action on the message-loop thread if there is one (waiting when wait), else on this thread.</summary>
	public void RunOnMessageLoopThreadIfAvailable (Action action, bool wait)
	{
		var context = MessageLoopContext;
		if (context == null || context == SynchronizationContext.Current)
			action ();
		else if (wait)
			context.Send (_ => action (), null);
		else
			context.Post (_ => action (), null);
	}

	/// <summary>Reports an error of the query (in its error output); logged too when logIt.</summary>
	public void PostError (Exception ex, bool logIt)
	{
		if (logIt) Log.Write (ex, "Query error");
		Console.Error.WriteLine (ex.GetBaseException ().Message);
	}

	/// <summary>Opens the query text in the program and runs it (what a query link does): the host program does it.</summary>
	public void OpenAndRunQuery (string query, QueryLanguage language, bool closeWhenComplete) =>
		AppHost.Instance.OpenAndRunQuery (query, language, closeWhenComplete);

	/// <summary>Raised when the query has ended (true when it was canceled).</summary>
	public event EventHandler<bool> QueryEnded;

	/// <summary>Called when the query has ended.</summary>
	public void OnQueryEnded (bool canceled) => QueryEnded?.Invoke (this, canceled);

	/// <summary>Raised when the program's theme changes.</summary>
	public static event EventHandler ThemeChanged;

	static readonly WeakDelegate<EventHandler> _themeChangedWeak = new ();

	/// <summary>Like ThemeChanged, but does not keep the handlers' objects (controls) alive.</summary>
	public static event EventHandler ThemeChangedWeak
	{
		add => _themeChangedWeak.Add (value);
		remove => _themeChangedWeak.Remove (value);
	}

	/// <summary>Called by the host when the theme has changed.</summary>
	public static void OnThemeChanged ()
	{
		ThemeChanged?.Invoke (null, EventArgs.Empty);
		_themeChangedWeak.Target?.Invoke (null, EventArgs.Empty);
	}
}
