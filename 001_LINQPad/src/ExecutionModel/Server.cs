namespace LINQPad.ExecutionModel;

/// <summary>
/// The query server: the host side of a running query in the query process. This is the smallest form that the
/// charts (017 ChartExtensions, CustomChart) need; the host's full server is written with RuntimeUIServices. A server
/// takes the thread that creates it as the main query thread. It has no message-loop thread of its own, so work sent
/// to the message-loop thread "if available" runs on the calling thread. Theme-change handlers are held weakly, so a
/// subscribed chart can still be collected.
/// </summary>
public class Server
{
	/// <summary>The server of the running query; null when no query runs in this process.</summary>
	public static Server CurrentServer { get; private set; }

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
}
