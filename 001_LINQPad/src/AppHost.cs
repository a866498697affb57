namespace LINQPad;

/// <summary>
/// The program that hosts the runtime: the GUI, or a command-line or query process.
/// </summary>
abstract class AppHost
{
	public static AppHost Instance { get; set; }

	/// <summary>True when the host runs queries without a user (the command-line runner).</summary>
	public virtual bool IsAutomated => false;

	/// <summary>Reports an error that the program did not expect (logged; a GUI host also shows it).</summary>
	public virtual void Fault (Exception ex) => Log.Write (ex, "Fault");

	/// <summary>Opens (and with run, runs) one of the program's samples, by its path in the samples tree: only a GUI can.</summary>
	public virtual void OpenSample (string path, bool run) =>
		throw new NotSupportedException ("The sample '" + path + "' can be opened only in the program's window.");

	/// <summary>Opens a query with the text in the program's window and runs it: only a GUI can.</summary>
	public virtual void OpenAndRunQuery (string query, QueryLanguage language, bool closeWhenComplete) =>
		throw new NotSupportedException ("Queries can be opened only in the program's window.");

	/// <summary>Runs a query file with the arguments in a query process and gives its output (Util.Run): only a GUI can.</summary>
	public virtual Task<string> RunQueryAsync (string path, QueryResultFormat format, object[] args) =>
		throw new NotSupportedException ("The query '" + path + "' can be run only from the program's window.");

	/// <summary>The host's connection of the ID (the GUI's explorer's), which a query file that names the ID uses; null when it has none.</summary>
	public virtual Repository FindConnection (Guid id) => null;

	/// <summary>Asks the user for a password that isn't saved (a query's Util.GetPassword): the GUI shows its prompt; other hosts give null.</summary>
	public virtual string PromptForPassword (string name) => null;
}

/// <summary>
/// The GUI as host.
/// </summary>
class GuiAppHost : AppHost
{
	/// <summary>Runs an action on the GUI thread.</summary>
	public Action<Action> PostToUIThread { get; set; }

	/// <summary>The edition that the user's licence gives (Free until a licence is checked).</summary>
	public AppEdition Edition { get; set; }

	/// <summary>Compiles the query file and runs it with the arguments in a query process of its own (as the GUI's QueryRunner runs a tab's query).</summary>
	public override async Task<string> RunQueryAsync (string path, QueryResultFormat format, object[] args)
	{
		var query = new QueryCore ();
		query.Open (path, true, true, null, null);
		// A query over a connection compiles against its typed data context, which the driver builds on first use.
		if (query.Repository != null)
			try { await ExecutionModel.DataContextManager.Get (query.Repository).GetDataContextInfo (); }
			catch (Exception ex) { throw new InvalidOperationException (query + ": " + ex.GetBaseException ().Message); }
		var compiler = query.GetCompiler (false, false);
		var compiled = await compiler.CompileAsync ();
		if (!compiled.Successful) throw new InvalidOperationException (query + ": " + compiled.Diagnostics.First (d => d.IsError).LocalizedMessage);
		using var process = ExecutionModel.ProcessClient.Start (query.FrameworkResolver, query.ToString ());
		var result = await process.RunAsync (compiler, compiled, false, args?.Select (a => a?.ToString ()).ToArray ());
		if (result.Error != null) throw new InvalidOperationException (query + ": " + result.Error);
		return format == QueryResultFormat.Html ? result.Html : result.Text;
	}

	/// <summary>Shows a fault to the user (the GUI's error window, from which it can be reported).</summary>
	public Action<Exception> ShowFault { get; set; }

	/// <summary>Logs the fault, and shows it on the GUI thread.</summary>
	public override void Fault (Exception ex)
	{
		base.Fault (ex);
		if (ShowFault != null) PostToUIThread (() => ShowFault (ex));
	}
}

static class LPUtil
{
	/// <summary>The GUI's main window handle, for parenting dialogs.</summary>
	public static IntPtr HostWindowHandle { get; set; }
}
