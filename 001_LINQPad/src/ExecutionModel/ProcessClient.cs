using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using LINQPad.RemoteGrid;

namespace LINQPad.ExecutionModel;

/// <summary>
/// The program's side of a query process: it starts the ProcessServer with LINQPad.Runtime (whose entry point joins
/// this side over the process's standard streams), hands it compiled queries to run and collects what they send back.
/// A process is started ahead for the next run (the cached launcher, one for the running .NET version and one for
/// the last other version asked for); a run that finds one ready counts as a cache hit, else as a miss. The process
/// monitor lists the processes in use (<see cref="GetActiveInstances"/>) and the cached ones.
/// </summary>
public class ProcessClient : IDisposable
{
	static readonly List<ProcessClient> _active = [];
	static ProcessClient _defaultCached, _nonDefaultCached;
	static string _environmentVariableStrings;

	public static int CacheHits { get; private set; }
	public static int CacheMisses { get; private set; }

	static string EnvironmentVariablesFile => Path.Combine (SpecialFolders.UserDataLINQPad, "EnvironmentVariables.txt");

	/// <summary>Lines of Name=Value: the environment variables that every query process gets (kept in the user's data folder).</summary>
	public static string EnvironmentVariableStrings
	{
		get => _environmentVariableStrings ??= File.Exists (EnvironmentVariablesFile) ? File.ReadAllText (EnvironmentVariablesFile) : "";
		set
		{
			_environmentVariableStrings = value ?? "";
			Directory.CreateDirectory (Path.GetDirectoryName (EnvironmentVariablesFile));
			File.WriteAllText (EnvironmentVariablesFile, _environmentVariableStrings);
		}
	}

	public static ProcessClient[] GetActiveInstances ()
	{
		lock (_active) return _active.Where (p => p.IsAlive).ToArray ();
	}

	public static ProcessClient GetDefaultCachedLauncherProcess () => _defaultCached;
	public static ProcessClient GetNonDefaultCachedLauncherProcess () => _nonDefaultCached;

	/// <summary>A query process for the .NET version given (the running one if null): the cached one if it is ready, else a new one.</summary>
	public static ProcessClient Start (FrameworkResolver framework, string description)
	{
		var isolator = new ProcessIsolator (framework ?? FrameworkResolver.Running);
		var isDefault = isolator.FrameworkResolver.MajorMinorString == FrameworkResolver.Running.MajorMinorString;
		lock (_active)
		{
			var cached = isDefault ? _defaultCached : _nonDefaultCached;
			// A process started before an option or variable changed is not used: the query must see them now.
			var hit = cached is { IsAlive: true } && cached.Isolator.FrameworkResolver.MajorMinorString == isolator.FrameworkResolver.MajorMinorString
				&& cached._environment == QueryEnvironment ();
			if (hit) CacheHits++;
			else
			{
				CacheMisses++;
				cached?.Dispose ();
			}
			var client = hit ? cached : new ProcessClient (isolator);
			client.Description = description;
			client.CacheHit = hit;
			_active.Add (client);
			if (isDefault) _defaultCached = new ProcessClient (isolator);
			else _nonDefaultCached = new ProcessClient (isolator);
			return client;
		}
	}

	readonly ProcessChannel _channel;
	readonly string _environment = QueryEnvironment ();
	readonly Stopwatch _startTime = Stopwatch.StartNew ();
	readonly StringBuilder _errorOutput = new ();
	TaskCompletionSource<QueryRunResult> _run;
	QueryRunResult _result;
	StringBuilder _text, _html;
	bool _canceling;

	public Process Process { get; }
	/// <summary>What this process was started for (the .NET version); processes are reused for the same.</summary>
	public ProcessIsolator Isolator { get; }
	public string Description { get; private set; }
	/// <summary>The .NET version that the process runs on (once it has started).</summary>
	public string RuntimeVersion { get; private set; }
	/// <summary>How long the process took to start (until its entry point joined the channel).</summary>
	public TimeSpan? StartupTime { get; private set; }
	public int MessagesReceived { get; private set; }
	/// <summary>The outputs and grids received.</summary>
	public int ResultsReceived { get; private set; }
	public bool CacheHit { get; private set; }
	public bool IsAlive => !_channel.IsClosed && !Process.HasExited;

	/// <summary>Text and HTML that the running query wrote or dumped, as it arrives (on the channel's thread).</summary>
	public event Action<string, string> OutputReceived;
	/// <summary>A table that the running query dumped to a grid (on the channel's thread).</summary>
	public event EventHandler<GridServerEventArgs> GridServerCreated;

	ProcessClient (ProcessIsolator isolator)
	{
		Isolator = isolator;
		var runtime = typeof (ProcessClient).Assembly.Location;
		var psi = new ProcessStartInfo (DotNetHost)
		{
			RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true
		};
		foreach (var arg in new[] { Path.Combine (Path.GetDirectoryName (runtime), "ProcessServer.dll"), "stdio", Environment.ProcessId.ToString (), "-", "-", "-", runtime })
			psi.ArgumentList.Add (arg);
		foreach (var line in _environment.Split ('\n'))
			if (line.IndexOf ('=') is var eq and > 0)
				psi.Environment[line[..eq].Trim ()] = line[(eq + 1)..].Trim ();

		Process = Process.Start (psi);
		Process.ErrorDataReceived += (_, e) => { lock (_errorOutput) _errorOutput.AppendLine (e.Data); };
		Process.BeginErrorReadLine ();
		_channel = new ProcessChannel (Process.StandardOutput.BaseStream, Process.StandardInput.BaseStream);
		_channel.MessageReceived += OnMessage;
		_channel.Closed += OnClosed;
		_channel.Register (new QueryHostRelay (), typeof (IQueryHost), QueryHostRelay.ObjectID);
		new Thread (_channel.ReceiveLoop) { IsBackground = true, Name = "Query process channel" }.Start ();
	}

	/// <summary>
	/// The variables that a query process gets, as Name=Value lines: the options that it reads from its environment (see
	/// UserOptions.Refresh), and the user's variables.
	/// </summary>
	static string QueryEnvironment () => string.Join ("\n", new[]
	{
		"LINQPAD_INVARIANT_NUMBERS=" + (UserOptions.Instance.UseInvariantFormatWithNumbers ? "1" : "0"),
		"LINQPAD_MAX_GRID_ROWS=" + UserOptions.Instance.MaxQueryRowsForGrid
	}.Concat (EnvironmentVariableStrings.Split ('\n').Select (l => l.Trim ())));

	/// <summary>The dotnet program that runs this one (the ProcessServer runs on it too).</summary>
	static string DotNetHost => Path.Combine (Path.GetFullPath (Path.Combine (RuntimeEnvironment.GetRuntimeDirectory (), "..", "..", "..")),
		OperatingSystem.IsWindows () ? "dotnet.exe" : "dotnet");

	/// <summary>Runs a query that compiler compiled (compiled is its result) and gives what it sent back when it ends.</summary>
	public Task<QueryRunResult> RunAsync (QueryCompiler compiler, QueryCompiler.CompileResult compiled, bool resultsInGrids = false, string[] args = null)
	{
		lock (this)
		{
			_run = new TaskCompletionSource<QueryRunResult> (TaskCreationOptions.RunContinuationsAsynchronously);
			_result = new QueryRunResult { Grids = [] };
			_text = new StringBuilder ();
			_html = new StringBuilder ();
		}
		_channel.Send ("run", new RunRequest
		{
			AssemblyPath = compiled.AssemblyPath,
			// The program's packages run with their lib assemblies (after the ref assemblies compiled against, so they win).
			References = [.. compiler.Program.Input.References, .. ReferenceSet.ForNuGetPackages (compiler.Query.FrameworkResolver.MajorMinorString, false, compiler.NuGetReferences).RuntimePaths],
			Connection = ConnectionData.From (compiler.Query.Repository),
			ResultsInGrids = resultsInGrids,
			EditorStartLine = compiler.Program.Input.EditorStartLine,
			Args = args ?? []
		});
		if (!IsAlive) OnClosed ();
		return _run.Task;
	}

	/// <summary>Cancels the run: the query process stops it and ends.</summary>
	public void Cancel ()
	{
		_canceling = true;
		_channel.Send (new ProcessChannel.Message { Kind = "cancel" });
	}

	/// <summary>Cancels the run by ending the process at once.</summary>
	public void Kill ()
	{
		_canceling = true;
		try { Process.Kill (); } catch (InvalidOperationException) { }
	}

	void OnMessage (ProcessChannel.Message message)
	{
		MessagesReceived++;
		switch (message.Kind)
		{
			case "ready":
				RuntimeVersion = _channel.FromJson<string> (message.Data);
				StartupTime = _startTime.Elapsed;
				break;
			case "output":
				var output = _channel.FromJson<QueryOutput> (message.Data);
				lock (this)
				{
					_text?.Append (output.Text);
					_html?.Append (output.Html);
				}
				ResultsReceived++;
				OutputReceived?.Invoke (output.Text, output.Html);
				break;
			case "grid":
				var grid = _channel.FromJson<GridServerEventArgs> (message.Data);
				lock (this) _result?.Grids.Add (grid);
				ResultsReceived++;
				GridServerCreated?.Invoke (this, grid);
				break;
			case "ended":
				var ended = _channel.FromJson<QueryRunResult> (message.Data);
				EndRun (r =>
				{
					(r.Error, r.ErrorLine, r.ErrorColumn, r.Canceled, r.Sql) = (ended.Error, ended.ErrorLine, ended.ErrorColumn, ended.Canceled, ended.Sql);
				});
				break;
		}
	}

	void OnClosed () => EndRun (r =>
	{
		r.Canceled |= _canceling;
		if (!r.Canceled && r.Error == null)
			lock (_errorOutput) r.Error = "The query process ended. " + _errorOutput.ToString ().Trim ();
	});

	void EndRun (Action<QueryRunResult> complete)
	{
		TaskCompletionSource<QueryRunResult> run;
		QueryRunResult result;
		lock (this)
		{
			(run, result, _run) = (_run, _result, null);
			if (run == null) return;
			result.Text = _text.ToString ();
			result.Html = _html.ToString ();
			complete (result);
		}
		run.TrySetResult (result);
	}

	/// <summary>Ends the process: it sees its input close and exits (or, if it doesn't within two seconds, is killed).</summary>
	public void Dispose ()
	{
		lock (_active) _active.Remove (this);
		try
		{
			Process.StandardInput.Close ();
			if (!Process.WaitForExit (2000)) Process.Kill ();
		}
		catch (InvalidOperationException) { }
		catch (IOException) { }
	}
}

/// <summary>What a query process is started for: the .NET version of the queries it runs.</summary>
public record ProcessIsolator (FrameworkResolver FrameworkResolver);
