using LINQPad.ExecutionModel;
using LINQPad.ExecutionModel.Debugging;
using LINQPad.LanguageServices;
using LINQPad.RemoteGrid;

namespace LINQPad.UI;

/// <summary>
/// Runs a QueryControl's query in a query process (SQL: on its connection, here): compiles it (or, for Execute Selection, the selected text with the
/// query's properties) and hands it to a ProcessClient, passing on what the query sends back. The process is kept after
/// the run, because the run's grids are served from it, until the next run, Kill or Dispose. Output and grids arrive
/// on the process's channel thread (QueryControl takes them to the UI thread). Touches no WPF.
/// </summary>
partial class QueryRunner : IDisposable
{
	readonly QueryCore _query;
	ProcessClient _process;
	CancellationTokenSource _sqlCancel;

	public QueryRunner (QueryCore query) => _query = query;

	public bool IsRunning { get; private set; }

	/// <summary>Text and HTML that the query wrote or dumped, as it comes.</summary>
	public event Action<string, string> OutputReceived;
	/// <summary>A table that the query dumped to a grid.</summary>
	public event EventHandler<GridServerEventArgs> GridServerCreated;
	/// <summary>The debugger failed; the flag says whether the user should be told (e.g. when it can't attach).</summary>
	public event Action<Exception, bool> DebugError;

	/// <summary>The errors and warnings of the last compile.</summary>
	public SourceDiagnostic[] Diagnostics { get; private set; } = [];

	/// <summary>The debugger of the running query's process (from when it starts to attach), or null.</summary>
	public DebugProcess DebugProcess { get; private set; }

	/// <summary>Compile with optimizations (Compile with Optimizations); null: as the query's own setting says.</summary>
	public bool? Optimize { get; set; }

	/// <summary>
	/// Compiles and runs the query (or selectedText, when given); a compile error comes back as the result's error. With debug,
	/// the debugger attaches to the query process before the query starts (breakImmediately: it pauses at once); when it
	/// can't, DebugError says why, and the query runs without it. breakpoints: the lines (of the query, or of selectedText) where it stops.
	/// </summary>
	public async Task<QueryRunResult> RunAsync (string selectedText, bool resultsInGrids, bool debug = false, bool breakImmediately = false, int[] breakpoints = null)
	{
		EndProcess();
		_sqlCancel = new();
		IsRunning = true;
		try
		{
			var query = _query;
			if (!string.IsNullOrEmpty (selectedText))
			{
				query = _query.CloneForAnalysis();
				query.SetSource (selectedText, false);
			}
			// SQL runs on the query's connection, here: it has no compiler and no query process.
			if (query.QueryKind.IsSql())
				return query.Repository?.Driver == null
					? new QueryRunResult { Text = "", Html = "", Grids = [], Error = "A SQL query needs a connection: select one in the connections explorer and choose Use Selected Connection." }
					: await Task.Run (() => ReadSql (query.Repository, query.Source, UserOptions.Instance.MaxQueryRowsForGrid ?? int.MaxValue, _sqlCancel.Token));
			// A query over a connection compiles against its typed data context, which the driver builds on first use.
			if (query.Repository != null)
				try
				{
					await DataContextManager.Get (query.Repository).GetDataContextInfo();
				}
				catch (Exception ex)
				{
					return new QueryRunResult { Text = "", Html = "", Grids = [], Error = ex.GetBaseException().Message };
				}
			var compiler = query.GetCompiler (false, false, Optimize);
			var compiled = await compiler.CompileAsync();
			Diagnostics = compiled.Diagnostics;
			LastCompile = (compiler, compiled);
			if (!compiled.Successful)
			{
				var error = compiled.Diagnostics.First (d => d.IsError);
				var location = error.Location is { InActiveQuery: true, Line: >= 0 } l ? l : null;
				return new QueryRunResult { Text = "", Html = "", Grids = [], Error = error.LocalizedMessage, ErrorLine = location?.Line, ErrorColumn = location?.Column };
			}
			_process = ProcessClient.Start (query.FrameworkResolver, query.ToString());
			_process.OutputReceived += (text, html) => OutputReceived?.Invoke (text, html);
			_process.GridServerCreated += (_, args) => GridServerCreated?.Invoke (this, args);
			if (debug) await AttachDebuggerAsync (query, breakImmediately, compiler.Program, breakpoints ?? []);
			return await _process.RunAsync (compiler, compiled, resultsInGrids);
		}
		finally
		{
			IsRunning = false;
		}
	}

	/// <summary>
	/// Runs SQL on the connection, in batches split at GO lines (as the SQL panel's text ends each command), and gives the
	/// last batch's rows (up to maxRows) as text and as an HTML table, or the error of the batch that fails, or Canceled (cancel stops the running command).
	/// </summary>
	public static QueryRunResult ReadSql (Repository repository, string sql, int maxRows, CancellationToken cancel)
	{
		var text = new StringBuilder();
		var html = new StringBuilder ("<table><tr>");
		try
		{
			var batches = Regex.Split (sql, @"^[\t ]*GO[\t ]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Where (b => !string.IsNullOrWhiteSpace (b)).DefaultIfEmpty (sql).ToArray();
			using var cx = repository.Driver.GetOpenConnection (repository);
			using var cmd = cx.CreateCommand();
			using var _ = cancel.Register (cmd.Cancel);
			cancel.ThrowIfCancellationRequested();
			foreach (var batch in batches[..^1])
			{
				cmd.CommandText = batch;
				cmd.ExecuteNonQuery();
			}
			cmd.CommandText = batches[^1];
			using var reader = cmd.ExecuteReader();
			static string Format (object o) => o is DBNull ? "null" : Convert.ToString (o);
			static string Encode (object o) => System.Net.WebUtility.HtmlEncode (Format (o));
			var names = Enumerable.Range (0, reader.FieldCount).Select (reader.GetName).ToArray();
			text.AppendLine (string.Join ("\t", names));
			foreach (var name in names) html.Append ("<th>").Append (Encode (name)).Append ("</th>");
			html.Append ("</tr>");
			for (int row = 0; row < maxRows && reader.Read(); row++)
			{
				var values = Enumerable.Range (0, reader.FieldCount).Select (reader.GetValue).ToArray();
				text.AppendLine (string.Join ("\t", values.Select (Format)));
				html.Append ("<tr>");
				foreach (var value in values) html.Append ("<td>").Append (Encode (value)).Append ("</td>");
				html.Append ("</tr>");
			}
			return new QueryRunResult { Text = text.ToString(), Html = html.Append ("</table>").ToString(), Grids = [] };
		}
		catch (Exception ex)
		{
			return new QueryRunResult { Text = "", Html = "", Grids = [], Error = cancel.IsCancellationRequested ? null : ex.Message, Canceled = cancel.IsCancellationRequested };
		}
	}

	async Task AttachDebuggerAsync (QueryCore query, bool breakImmediately, UserProgram program, int[] breakpoints)
	{
		var debugProcess = new DebugProcess (query, _process)
		{
			LineOffset = program.Input.EditorStartLine,
			// C# maps the query's lines to a file of their own (#line, no generated lines before them); VB and F# keep them in the program's source.
			SourcePath = program.Input.EditorStartLine == 0 ? ProgramLocation.ActiveQueryFileName + program.SourceFileExtension : program.QuerySourcePath,
			Breakpoints = breakpoints
		};
		debugProcess.DebugError += (ex, showUser) => DebugError?.Invoke (ex, showUser);
		DebugProcess = debugProcess;
		if (!await debugProcess.AttachAsync (breakImmediately))
		{
			DebugProcess = null;
			debugProcess.Dispose();
		}
	}

	/// <summary>Cancels the run (the query process stops it and ends; SQL: its command stops).</summary>
	public void Cancel()
	{
		_process?.Cancel();
		_sqlCancel?.Cancel();
	}

	/// <summary>Ends the query process at once, running or not (its grids go with it), and stops a running SQL command.</summary>
	public void Kill()
	{
		_process?.Kill();
		_sqlCancel?.Cancel();
	}

	void EndProcess()
	{
		DebugProcess?.Dispose();
		DebugProcess = null;
		_process?.Dispose();
		_process = null;
	}

	public void Dispose() => EndProcess();
}
