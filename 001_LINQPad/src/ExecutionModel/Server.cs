/*
 * The query server: the part of the query process that runs the user's query. It is the missing query runtime
 * in its plainest working form: it runs a query that the program compiled and handed over the channel (in the
 * user load context, on a thread of its own, over the connection's data context through its driver), sends back
 * what the query writes and dumps (text and HTML, or tables served to the program's grids) and its error, and
 * stops the process when the run is canceled. It knows the query's main thread, the thread with a message loop
 * (if the host gave one) and the data-context driver, runs work on the message loop, reports errors to the
 * query's error output, tells the output panels when the query ends, and raises the theme-change events that the
 * UI controls follow.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text;
using LINQPad.Extensibility.DataContext;
using LINQPad.LanguageServices;
using LINQPad.RemoteGrid;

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

	ProcessChannel _channel;
	RunRequest _request;
	bool _canceled;
	/// <summary>A grid that edits rows saves them through the data context after the query ends: it stays until the process ends.</summary>
	bool _keepDataContext;

	/// <summary>Starts running the query that the program sent (in a new server, which becomes the current one).</summary>
	internal static void Start (ProcessChannel channel, RunRequest request)
	{
		var server = new Server { _channel = channel, _request = request };
		CurrentServer = server;
		// The run's SQL goes back with its result (QueryRunResult.Sql), for the program's SQL translation pane.
		ExecutionEngine.SqlTranslationsEnabled = true;
		// A background thread: a query that never ends doesn't keep the process alive once the program has gone.
		server.MainQueryThread = new Thread (server.Execute) { IsBackground = true, Name = "Query" };
		server.MainQueryThread.Start ();
	}

	void Execute ()
	{
		var result = new QueryRunResult ();
		var sql = new StringWriter ();
		try
		{
			var probingSet = new AssemblyProbingSet ();
			foreach (var path in _request.References)
				probingSet.RuntimePathsBySimpleName[Path.GetFileNameWithoutExtension (path)] = path;
			var context = new UserLoadContext (probingSet);
			var assembly = context.LoadFromAssemblyPath (_request.AssemblyPath);
			var type = assembly.GetType ("UserQuery");
			if (type == null)
				Invoke (null, assembly.EntryPoint, _request.Args);
			else
			{
				Repository cx = null;
				object[] args = null;
				if (_request.Connection is { } c)
				{
					DataContextDriver = (DataContextDriver)Activator.CreateInstance (context.LoadFromAssemblyPath (c.DriverAssemblyPath).GetType (c.DriverTypeName, true));
					cx = c.ToRepository (DataContextDriver);
					args = DataContextDriver.GetContextConstructorArguments (cx);
				}
				var query = Activator.CreateInstance (type, args);
				var manager = new QueryExecutionManager (sql);
				if (cx != null)
				{
					DataContextDriver.InitializeContext (cx, query, manager);
					Util.CurrentDataContext = query;
				}
				try
				{
					Invoke (query, type.GetMethod ("Main", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic), _request.Args);
				}
				finally
				{
					if (cx != null && !_keepDataContext) DataContextDriver.TearDownContext (cx, query, manager, args);
				}
			}
		}
		catch (Exception ex)
		{
			while (ex is TargetInvocationException { InnerException: { } inner }) ex = inner;
			result.Error = ex.GetType ().Name + ": " + ex.Message;
			// The compilers give the query's own text its file name, so the first frame there is the line of the error. F# places
			// an expression's whole statement on the Dump line above the query's text: that is the query's first line.
			if (new StackTrace (ex, true).GetFrames ().FirstOrDefault (f => ProgramLocation.IsActiveQueryPath (f.GetFileName (), true)) is { } frame)
			{
				result.ErrorLine = Math.Max (0, frame.GetFileLineNumber () - 1 - _request.EditorStartLine);
				result.ErrorColumn = Math.Max (0, frame.GetFileColumnNumber () - 1);
			}
		}
		Console.Out.Flush ();
		result.Sql = sql.ToString ();
		if (!_canceled) _channel.Send ("ended", result);
		OnQueryEnded (false);
	}

	static void Invoke (object target, MethodInfo main, string[] args)
	{
		var result = main.Invoke (target, main.GetParameters ().Length == 0 ? null : [args]);
		if (result is Task task) task.GetAwaiter ().GetResult ();
	}

	/// <summary>
	/// Stops the running query. Its thread can't be stopped from outside, so the process reports the run as canceled
	/// and ends (the program starts a new process for the next run).
	/// </summary>
	internal void Cancel ()
	{
		if (MainQueryThread?.IsAlive != true) return;
		_canceled = true;
		Console.Out.Flush ();
		_channel.Send ("ended", new QueryRunResult { Canceled = true });
		OnQueryEnded (true);
		Environment.Exit (0);
	}

	/// <summary>
	/// Dump's output in a query process: the text (as Dump writes it) and its HTML go to the program; with results in
	/// grids, a table (or an object) goes as a grid served from here. False outside a query process.
	/// </summary>
	internal bool Dump (object o, string description, int depth)
	{
		if (_channel == null) return false;
		Console.Out.Flush ();
		var heading = string.IsNullOrEmpty (description) ? "" : "<h4>" + WebUtility.HtmlEncode (description) + "</h4>";
		var simple = o == null || o is global::Hyperlinq.HNode || TypeUtil.IsSimple (o.GetType (), false, true);
		if (_request.ResultsInGrids && !simple)
		{
			if (heading.Length > 0) _channel.Send ("output", new QueryOutput { Text = description + Environment.NewLine, Html = heading });
			var server = new GridServer (o);
			_keepDataContext |= server.Metadata.AllowEditing;
			_channel.Send ("grid", server.ToEventArgs ());
			return true;
		}
		// A table's HTML is its grid's: the items are read once, for both.
		var grid = simple ? null : new GridServer (o);
		var text = new StringWriter ();
		Extensions.WriteText (text, grid != null && !grid.Metadata.IsDetail ? grid.Items : o, null, depth);
		var html = grid == null
			? "<div>" + WebUtility.HtmlEncode (text.ToString ().TrimEnd ()) + "</div>"
			: grid.GetHtml (new UIGridSelection (0, grid.GetItemCount () - 1, grid.Metadata.Fields.Select (f => f.Index).ToArray (), true));
		_channel.Send ("output", new QueryOutput { Text = (heading.Length > 0 ? description + Environment.NewLine : "") + text, Html = heading + html });
		return true;
	}

	/// <summary>The query process's Console.Out: what the query writes goes to the program (a line at a time, and on Flush).</summary>
	internal class OutputWriter (ProcessChannel channel) : TextWriter
	{
		readonly StringBuilder _pending = new ();

		public override Encoding Encoding => Encoding.UTF8;

		public override void Write (char value)
		{
			_pending.Append (value);
			if (value == '\n') Flush ();
		}

		public override void Write (string value)
		{
			_pending.Append (value);
			if (value?.Contains ('\n') == true) Flush ();
		}

		public override void Flush ()
		{
			if (_pending.Length == 0) return;
			var text = _pending.ToString ();
			_pending.Clear ();
			channel.Send ("output", new QueryOutput { Text = text, Html = "<pre>" + WebUtility.HtmlEncode (text) + "</pre>" });
		}
	}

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
