using LINQPad.UI.Dialogs;
using LINQPad.UI.SchemaTreeInternal;

namespace LINQPad.UI;

/// <summary>
/// The GUI as host, over its main window: Util.OpenSample and a query's links open queries in tabs (and run them when
/// asked), and Util.GetPassword for a password that isn't saved (a query's, or a connection's in the program's own
/// process) shows GetPasswordWindow. Queries ask from their own process (see QueryHostRelay), off the UI thread, so each
/// request goes to the UI thread.
/// </summary>
class MainFormAppHost : GuiAppHost
{
	/// <summary>The folder of the samples tree: a sample's path names its .linq file there.</summary>
	public static string SamplesFolder => Path.Combine (SpecialFolders.UserDataLINQPad, "Samples");

	public override void OpenSample (string path, bool run) => PostToUIThread (() =>
	{
		var qc = MainForm.Instance.OpenQuery (Path.Combine (SamplesFolder, path + ".linq"));
		if (qc == null)
		{
			MBox.ShowError ("The sample '" + path + "' is not in the samples folder (" + SamplesFolder + ").");
			return;
		}
		qc.Query.SamplePath = path;
		if (run) qc.Run (false);
	});

	public override void OpenAndRunQuery (string query, QueryLanguage language, bool closeWhenComplete) => PostToUIThread (async () =>
	{
		var qc = MainForm.Instance.NewQuery (new QueryCore { QueryKind = (ScriptLanguage)language }, query);
		await qc.RunAsync (false);
		if (closeWhenComplete) MainForm.Instance.CloseQuery (qc);
	});

	/// <summary>
	/// Shows GetPasswordWindow for the name, modally: answer gets the password on OK, or null on Cancel, just after the
	/// window closes; closed runs as it closes, by any route (its title bar's X too).
	/// </summary>
	public Action<string, Action<string>, Action> ShowPasswordWindow { get; set; } = (name, answer, closed) =>
	{
		var window = new GetPasswordWindow (null, name, true, answer);
		window.Closed += (_, _) => closed();
		window.ShowDialog();
	};

	/// <summary>True on the UI thread (MainForm's dispatcher's).</summary>
	public Func<bool> OnUIThread { get; set; } = () => false;

	/// <summary>The explorer's connection of the ID.</summary>
	public override Repository FindConnection (Guid id) => ConnectionStore.Repositories.FirstOrDefault (r => r.ID == id);

	public override string PromptForPassword (string name)
	{
		var password = new TaskCompletionSource<string>();
		void Show()
		{
			// Closed with its X, the window gives no answer: the close answers as Cancel does, once the UI thread has run
			// what follows the close (OK's answer).
			try { ShowPasswordWindow (name, answer => password.TrySetResult (answer), () => PostToUIThread (() => password.TrySetResult (null))); }
			catch (Exception ex) { password.SetException (ex); }
		}
		// Off the UI thread, this thread waits while the UI thread shows the window. On it, waiting would hang: the window,
		// modal, has answered (or was closed without an answer, as Cancel) when it returns.
		if (!OnUIThread()) PostToUIThread (Show);
		else
		{
			Show();
			password.TrySetResult (null);
		}
		return password.Task.GetAwaiter().GetResult();
	}
}
