#nullable enable

using ClrDebug;
using ICSharpCode.NRefactory.MetaData;
using LINQPad.Threading;
using Microsoft.Debugging.CorDebug;
using Microsoft.Debugging.MdbgEngine;

namespace LINQPad.ExecutionModel.Debugging;

/// <summary>The debugger of one query process, as the debugger's variables and values see it.</summary>
internal interface IDebugProcess
{
	/// <summary>Throws unless called on the thread that the debugger's Safe methods belong to.</summary>
	void AssertSafe ();
}

/// <summary>
/// The debugger attached to one query process, over the managed-debugger engine (MDbg). Work that reads the paused
/// process runs through <see cref="EvalOnDebugger"/>, one request at a time, in the order the requests were made;
/// the methods whose names end in Safe are called from the thread that made the DebugProcess (the UI thread).
/// </summary>
internal class DebugProcess : IDebugProcess, IDisposable
{
	static Thread? _safeThread;

	readonly int _processID;
	readonly SemaphoreSlim _debuggerQueue = new (1);
	readonly HashSet<FuncEval> _funcEvals = new ();
	CancellationTokenSource _pauseCancel = new ();
	DebugThread? _activeThread;

	public readonly QueryCore Query;

	public MDbgEngine? Debugger { get; private set; }
	public MDbgProcess Process { get; private set; } = null!;

	/// <summary>Raised when the debugger fails; the flag says whether the user should be told.</summary>
	public event Action<Exception, bool>? DebugError;

	public bool IsAttached => Process != null;
	public bool IsDisposed { get; private set; }
	/// <summary>Tracing the debugger (Log's "debugger" trace): evaluations are tried even where they are not known to be safe.</summary>
	public bool IsDiagnosticMode => Log.IsTraceActive ("debugger");

	/// <summary>Paused for the user (a breakpoint, a step, an exception, or Break).</summary>
	public bool UserPaused { get; private set; }
	/// <summary>Stopped under the debugger's control (also while the user does not see it paused, e.g. inside an evaluation).</summary>
	public bool InternallyPaused { get; private set; }
	/// <summary>How many times the process has stopped: what was read at an earlier stop is stale.</summary>
	public int TotalStopCount { get; private set; }

	/// <summary>Set while the process is paused for the user.</summary>
	public readonly ManualResetEvent UserStopEvent = new (false);
	/// <summary>Set at each stop; an evaluation that resumes the process (StealStopEvent) waits on it.</summary>
	public readonly AsyncManualResetEvent InternalStopEvent = new ();

	public bool BreakOnFirstChanceExceptions { get => _breakOnFirstChance; set { _breakOnFirstChance = value; UpdateDebuggerOptions (); } }
	bool _breakOnFirstChance;
	public bool BreakOnUnhandledExceptions { get => _breakOnUnhandled; set { _breakOnUnhandled = value; UpdateDebuggerOptions (); } }
	bool _breakOnUnhandled = true;

	/// <summary>Lines that the compiled source holds before the query's own first line.</summary>
	public int LineOffset { get; set; }
	/// <summary>The compiled program's source file (its path in the debug symbols), whose lines after LineOffset are the query's.</summary>
	public string SourcePath { get; init; }
	/// <summary>The query's lines (0-based) that hold a breakpoint: set on the process when the debugger attaches.</summary>
	public int[] Breakpoints { get; init; } = [];
	public bool InStackOverflow { get; private set; }

	/// <summary>The query's threads, and the threads of the program's own channel to the host.</summary>
	public DebugThread[] Threads { get; private set; } = [];
	public DebugThread[] InfrastructureThreads { get; private set; } = [];

	public DebugThread? ActiveThread => _activeThread ?? Threads.FirstOrDefault ();
	/// <summary>The thread that the program keeps for evaluations, when the query process has one.</summary>
	public MDbgThread? BespokeFuncEvalThread => InfrastructureThreads.FirstOrDefault (t => t.IsBespokeFuncEval)?.MDbgThread;
	/// <summary>Evaluations run on the bespoke thread where there is one, else on the thread the user is looking at.</summary>
	public MDbgThread? FuncEvalThread => BespokeFuncEvalThread ?? ActiveThread?.MDbgThread;

	public DebugAppDomain? ActiveFrameAppDomain =>
		ActiveThread?.ActiveFrame?.MDbgFrame?.Function?.CorFunction.Module.Assembly.AppDomain is { } ad ? new DebugAppDomain (this, ad) : null;

	public bool IsFuncEvalSafeCore => !InStackOverflow && InternallyPaused && FuncEvalThread is { } t && IsAtSafePoint (t.CorThread);

	public DebugProcess (QueryCore query, ProcessClient processClient)
	{
		Query = query;
		_processID = processClient.Process.Id;
		_safeThread ??= Thread.CurrentThread;
	}

	void IDebugProcess.AssertSafe () => AssertSafe ();

	/// <summary>Throws unless called on the thread that the Safe methods belong to.</summary>
	public static void AssertSafe ()
	{
		if (_safeThread != null && Thread.CurrentThread != _safeThread)
			throw new InvalidOperationException ("Debugger state is read on the UI thread only.");
	}

	/// <summary>WPF and Windows Forms objects may be touched only on the thread that made them.</summary>
	public static bool DoesTypeHaveThreadAffinity (string typeFullName) =>
		typeFullName != null && typeFullName.StartsWith ("System.Windows.", StringComparison.Ordinal);

	/// <summary>Attaches the debugger to the query process; false (with the reason in DebugError) when it can't.</summary>
	public async Task<bool> AttachAsync (bool breakImmediately)
	{
		if (IsDisposed) throw new ObjectDisposedException (nameof (DebugProcess));
		if (IsAttached) return true;
		try
		{
			await _debuggerQueue.WaitAsync ();
			try
			{
				Debugger = new MDbgEngine ();
				UpdateDebuggerOptions ();
				Process = Debugger.Attach (_processID);
				// At their lines in the compiled source, 1-based as the debugger counts them.
				foreach (var line in Breakpoints) Process.Breakpoints.CreateBreakpoint (SourcePath, line + LineOffset + 1);
				if (breakImmediately) Process.AsyncStop ();
			}
			finally
			{
				_debuggerQueue.Release ();
			}
			if (breakImmediately) await UserPauseAsync ();
			return true;
		}
		catch (Exception ex)
		{
			Debugger = null;
			ReportDebugError (ex, true);
			return false;
		}
	}

	public Task DetachAsync () => EvalOnDebugger ("Detach", false, _ =>
	{
		Process.Detach ();
		Process = null!;
		SetRunning ();
		return true;
	});

	public Task<bool> UserPauseAsync () => EvalOnDebugger ("Pause", false, _ =>
	{
		if (!InternallyPaused) Process.AsyncStop ();
		OnStopped (userStop: true);
		return true;
	}, whenRunning: true);

	public Task UserResumeAsync () => EvalOnDebugger ("Resume", false, _ =>
	{
		SetRunning ();
		Process.Go ();
		return true;
	});

	/// <summary>Steps the active thread: into calls, over them, or out of the current method.</summary>
	public Task Step (bool stepInto, bool stepOut) => EvalOnDebugger ("Step", false, async ct =>
	{
		var thread = ActiveThread?.MDbgThread ?? throw new InvalidOperationException ("No thread to step");
		var frame = thread.CurrentFrame;
		SetRunning ();
		StealStopEvent ();
		Process.Go ();
		// The engine stops again at the next line (or the caller's, stepping out); that stop is the user's.
		await InternalStopEvent.WaitAsync (ct, Timeout.Infinite);
		OnStopped (userStop: true);
		return true;
	});

	/// <summary>
	/// Runs func against the paused process after the requests before it, with a token that is cancelled when the
	/// process resumes. Gives defaultValue when nothing is attached or paused, or when func fails (the failure goes
	/// to DebugError).
	/// </summary>
	public Task<T> EvalOnDebugger<T> (string name, T defaultValue, Func<CancellationToken, T> func, bool whenRunning = false) =>
		EvalOnDebugger (name, defaultValue, ct => Task.FromResult (func (ct)), whenRunning);

	public async Task<T> EvalOnDebugger<T> (string name, T defaultValue, Func<CancellationToken, Task<T>> func, bool whenRunning = false)
	{
		await _debuggerQueue.WaitAsync ();
		try
		{
			if (IsDisposed || !IsAttached || !InternallyPaused && !whenRunning) return defaultValue;
			Log.Trace ("debugger", () => "EvalOnDebugger: " + name);
			return await func (_pauseCancel.Token);
		}
		catch (OperationCanceledException)
		{
			return defaultValue;
		}
		catch (Exception ex)
		{
			ReportDebugError (ex, false);
			return defaultValue;
		}
		finally
		{
			_debuggerQueue.Release ();
		}
	}

	public void ReportDebugError (Exception ex, bool showUser)
	{
		Log.Write (ex, "Debugger");
		DebugError?.Invoke (ex, showUser);
	}

	/// <summary>
	/// An evaluation, or null when the token is already cancelled. isPretty: for showing a value, so a thread that is
	/// not at a safe point gives an evaluation that says so (IsSafe false) rather than an exception.
	/// </summary>
	public FuncEval? CreateEval (string name, CancellationToken cancelToken, bool useAllThreads = false, bool forceBespokeThread = false, bool noThrowIfUnsafe = false, bool isPretty = false) =>
		FuncEval.Create (this, name, cancelToken, useAllThreads, forceBespokeThread, noThrowIfUnsafe || isPretty, null);

	/// <summary>A value of a primitive type in the debuggee (for an evaluation's arguments).</summary>
	public CorValue CreateLiteral (CorElementType type, object value)
	{
		var eval = (FuncEvalThread ?? throw new InvalidOperationException ("No FuncEval thread")).CorThread.CreateEval ();
		var result = eval.CreateValue (type, null);
		result.CastToGenericValue ().SetValue (value);
		return result;
	}

	public bool IsAtSafePoint (CorThread thread) => IsDiagnosticMode || thread.IsAtSafePoint;

	/// <summary>True for the query's own source (where the compiled query's positions are mapped back to the editor).</summary>
	public bool IsSourceFilePath (string path) =>
		path != null && SourcePath != null && string.Equals (Path.GetFullPath (path), Path.GetFullPath (SourcePath), StringComparison.OrdinalIgnoreCase);

	/// <summary>The program's runtime assembly (LINQPad.Runtime) in the debuggee; with metadataOnly false, only when its code can be run.</summary>
	public MDbgModule? GetLINQPadModule (CorValue value, bool metadataOnly = true)
	{
		if (!metadataOnly && !IsFuncEvalSafeCore) return null;
		return value.GetAppDomain (false) == null ? null : Process.Modules.Lookup (typeof (DebugUtil).Assembly.GetName ().Name!);
	}

	/// <summary>DebugUtil.ToString(object, bool) in the debuggee, which the values' text comes from.</summary>
	public MDbgFunction? GetToStringFunction (CorObjectValue value) =>
		GetLINQPadModule (value, metadataOnly: false) is { } module ? Process.ResolveFunctionName (module, typeof (DebugUtil).FullName!, nameof (DebugUtil.ToString)) : null;

	internal void InternalRegisterFuncEvalStart (FuncEval eval) { lock (_funcEvals) _funcEvals.Add (eval); }
	internal void InternalRegisterFuncEvalEnd (FuncEval eval) { lock (_funcEvals) _funcEvals.Remove (eval); }

	/// <summary>The next stop belongs to whoever resumes the process now (an evaluation or a step), not to the user.</summary>
	public void StealStopEvent ()
	{
		InternalStopEvent.Reset ();
		InternallyPaused = false;
	}

	/// <summary>While set, a stop caused by another thread (e.g. one that an evaluation waits for) ends the evaluation.</summary>
	public void EnableCrossThreadNotification (bool enable) => Debugger!.Options.StopOnCrossThreadEvents = enable;

	public void UpdateDebuggerOptions ()
	{
		if (Debugger == null) return;
		Debugger.Options.StopOnException = Debugger.Options.StopOnExceptionEnhanced = BreakOnFirstChanceExceptions;
		Debugger.Options.StopOnUnhandledException = BreakOnUnhandledExceptions;
	}

	/// <summary>After an evaluation, the bespoke evaluation thread is held again so that it only runs for evaluations.</summary>
	public void UpdateFuncEvalThreadState ()
	{
		if (BespokeFuncEvalThread is { } t) t.CorThread.DebugState = CorDebugThreadState.THREAD_SUSPEND;
	}

	/// <summary>Reads the process's threads again: the query's, and the infrastructure's (whose frames are all the program's).</summary>
	public void TryPopulateThreadData ()
	{
		try
		{
			var threads = Process.Threads.Select ((t, i) => new DebugThread (this, t, i == 0 ? "Main Thread" : null)).ToArray ();
			Threads = threads.Where (t => !t.IsInfrastructure).ToArray ();
			InfrastructureThreads = threads.Where (t => t.IsInfrastructure).ToArray ();
			if (_activeThread != null && !Threads.Contains (_activeThread)) _activeThread = null;
		}
		catch (Exception ex)
		{
			ReportDebugError (ex, false);
		}
	}

	/// <summary>The process has stopped (the engine's stop, or one that an evaluation or step waited for).</summary>
	void OnStopped (bool userStop)
	{
		TotalStopCount++;
		InternallyPaused = true;
		InStackOverflow = Util.Try (() => Process.StopReason?.GetType ().Name == "StackOverflowStopReason", false);
		InternalStopEvent.Set ();
		if (!userStop) return;
		UserPaused = true;
		TryPopulateThreadData ();
		UserStopEvent.Set ();
	}

	void SetRunning ()
	{
		_pauseCancel.Cancel ();
		_pauseCancel = new CancellationTokenSource ();
		UserPaused = InternallyPaused = false;
		UserStopEvent.Reset ();
	}

	public void Dispose ()
	{
		if (IsDisposed) return;
		IsDisposed = true;
		_pauseCancel.Cancel ();
		if (IsAttached) Util.Try (() => Process.Detach ());
		UserStopEvent.Dispose ();
	}
}
