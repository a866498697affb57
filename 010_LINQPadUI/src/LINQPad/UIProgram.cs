using System.Threading;
using System.Windows.Threading;
using LINQPad.UI;

namespace LINQPad;

/// <summary>
/// The GUI process: its command line, its UI thread, and helpers that reach the WPF application.
/// RuntimeLoader.Start calls Init with the command line before it runs the App.
/// </summary>
static class UIProgram
{
	/// <summary>
	/// The command line: the query file to open (the first argument that is not a switch, as a full
	/// path), and the switches -run (run it once open), -hideeditor (open it with the editor hidden)
	/// and -handover (this instance takes over from one that is closing). Switches start with '-',
	/// or also '/' on Windows, and are read without regard to case.
	/// </summary>
	public record CommandLine (string QueryToLoad, bool Run, bool HideEditor, bool Handover)
	{
		public static CommandLine Parse (string[] args)
		{
			string query = null;
			bool run = false, hideEditor = false, handover = false;

			foreach (var arg in args ?? [])
			{
				bool isSwitch = arg.Length > 1 && (arg[0] == '-' || arg[0] == '/' && !GlobalConstants.IsUnix);
				if (!isSwitch)
				{
					query ??= Path.GetFullPath (arg);
					continue;
				}
				switch (arg.Substring (1).ToLowerInvariant())
				{
					case "run": run = true; break;
					case "hideeditor": hideEditor = true; break;
					case "handover": handover = true; break;
					default: Log.Write ("Unknown command-line switch: " + arg); break;
				}
			}
			return new CommandLine (query, run, hideEditor, handover);
		}
	}

	public static CommandLine Args { get; private set; } = CommandLine.Parse ([]);

	/// <summary>The thread that runs the WPF application.</summary>
	public static Thread UIThread { get; private set; }

	/// <summary>Called on the UI thread, before the App is created.</summary>
	public static void Init (string[] args)
	{
		Args = CommandLine.Parse (args);
		UIThread = Thread.CurrentThread;
	}

	/// <summary>
	/// Reads the query file that MainForm opens, and records it in the recently-used list.
	/// </summary>
	public static QueryCore LoadQuery (string path)
	{
		var query = new QueryCore();
		query.Open (path, false, true, null, null);
		MRU.QueryNames.RegisterUse (query.FilePath);
		return query;
	}

	/// <summary>
	/// Opens the update's download address in the browser: uri, or the update service (UpdateManager.ServiceUri) when null.
	/// The service here needs no sign-in, so with logoutIfConnected there is no session to end.
	/// </summary>
	public static void DownloadUpdates (string uri, bool logoutIfConnected) => Web.WebHelper.LaunchBrowser (uri ?? UpdateManager.ServiceUri);

	/// <summary>The clipboard can be held by another program for a moment, so a failed write is retried a few times.</summary>
	public static void SetClipboardText (string text)
	{
		for (int i = 0; ; i++)
			try
			{
				Clipboard.SetText (text ?? "");
				return;
			}
			catch (System.Runtime.InteropServices.COMException) when (i < 5)
			{
				Thread.Sleep (50);
			}
	}

	/// <summary>Runs the action on the UI thread after the delay, and again after each further delay, runCount times in all.</summary>
	public static void RunOnWpfTimer (Action action, int delayMs, int runCount = 1)
	{
		int runs = 0;
		var timer = new DispatcherTimer (DispatcherPriority.Normal, Dispatcher.FromThread (UIThread) ?? Dispatcher.CurrentDispatcher)
		{
			Interval = TimeSpan.FromMilliseconds (delayMs)
		};
		timer.Tick += (_, _) =>
		{
			if (++runs >= runCount) timer.Stop();
			try { action(); }
			catch (Exception ex) { ProcessWpfException (ex); }
		};
		timer.Start();
	}

	/// <summary>Logs an exception from WPF code and shows it on the UI thread.</summary>
	public static void ProcessWpfException (Exception ex)
	{
		Log.Write (ex, "WPF");
		var dispatcher = Dispatcher.FromThread (UIThread);
		if (dispatcher == null || dispatcher.CheckAccess())
			MBox.ShowError (ex.GetBaseException().Message);
		else
			dispatcher.BeginInvoke (() => MBox.ShowError (ex.GetBaseException().Message));
	}
}
