/*
 * Runs one function evaluation on a debuggee thread and waits for it to finish. The constructor
 * checks for a safe point, registers the evaluation with DebugProcess and creates the CorEval.
 * Await may be called only once. It runs AwaitFuncEvalCore, which suspends other threads, disables
 * breakpoints and exception stops, and waits for this eval's completion, escalating through abort,
 * async stop, rude abort and repeated Go when it doesn't arrive. Dispose always runs afterwards to
 * restore thread states and debugger options, unregister the evaluation and re-enable bound
 * breakpoints.
 */
#nullable enable

using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using ClrDebug;
using Microsoft.Debugging.MdbgEngine;
using Microsoft.Debugging.CorDebug;

namespace LINQPad.ExecutionModel.Debugging;

internal class FuncEval : IDisposable
{
	private static readonly Action<object> _funcEvalLog = (a =>
	{
	});

	public static bool AllowBespokeFuncEvalThread = true;

	DebugProcess _debugProcess;
	MDbgProcess Process { get { return _debugProcess.Process; } }

	private CancellationToken _cancelToken;
	bool _aborted;
	bool _successful;
	/// <summary>
	/// Counts cross-thread stops that ended the wait. A nonzero count makes Await throw
	/// CrossThreadTimeoutException instead of a plain TimeoutException.
	/// </summary>
	int _crossThreadNotications;
	/// <summary>
	/// Set before thread states are changed and cleared once they are restored. If
	/// AwaitFuncEvalCore throws in between, Dispose sees it and performs the restore instead.
	/// </summary>
	MDbgThread? _pendingRestoreThread;

	public readonly CorEval CorEval;
	public readonly string Name;
	public bool IsDisposed { get; private set; }
	public readonly bool IsSafe;

	/// <summary>
	/// Lets other threads run during the evaluation. It may be switched on partway through, by the
	/// approval delegate or by the escalation path.
	/// </summary>
	public bool UseAllThreads = false;
	private bool _forceBespokeThread = false;
	private Func<bool>? _approveAllThreadsFunc;

	internal static FuncEval? Create(DebugProcess debugProcess, string name, CancellationToken cancelToken, bool useAllThreads, bool forceBespokeThread, bool noThrowIfUnsafe, Func<bool>? approveAllThreadsFunc)
	{
		// A token that is already cancelled yields null rather than a FuncEval, so callers must
		// handle null.
		if (cancelToken.IsCancellationRequested)
			return null;

		return new FuncEval(debugProcess, name, cancelToken, useAllThreads, forceBespokeThread, noThrowIfUnsafe, approveAllThreadsFunc);
	}

	private FuncEval(DebugProcess debugProcess, string name, CancellationToken cancelToken, bool useAllThreads, bool forceBespokeThread, bool noThrowIfUnsafe, Func<bool>? approveAllThreadsFunc)
	{
		_debugProcess = debugProcess;
		_cancelToken = cancelToken;
		UseAllThreads = useAllThreads;
		_forceBespokeThread = forceBespokeThread;
		this._approveAllThreadsFunc = approveAllThreadsFunc;
		Name = name;

		// FuncEvalThread depends on _forceBespokeThread, so that field must be assigned before
		// this check.
		if (FuncEvalThread == null || FuncEvalThread.CorThread == null)
			throw new InvalidOperationException("No FuncEval thread");

		IsSafe = _debugProcess.IsAtSafePoint(FuncEvalThread.CorThread);						

		// With noThrowIfUnsafe, an unsafe point produces an instance that is neither registered
		// nor given a CorEval. Callers must check IsSafe before using it.
		if (!IsSafe)
		{
			if (!noThrowIfUnsafe)
				throw new DebuggerUnsafePointException();
		}
		else
		{
			// The start is registered before CreateEval. If CreateEval throws, the end is
			// registered again so that start and end calls stay paired.
			_debugProcess.InternalRegisterFuncEvalStart(this);

			try
			{
				CorEval = FuncEvalThread.CorThread.CreateEval();
			}
			catch
			{
				_debugProcess.InternalRegisterFuncEvalEnd(this);
				throw;
			}
		}
	}

	MDbgThread? FuncEvalThread => _forceBespokeThread ? _debugProcess.BespokeFuncEvalThread : _debugProcess.FuncEvalThread;

	internal async Task<bool> Await(int funcEvalTimeout = 5000)
	{
		if (IsDisposed)
			throw new ObjectDisposedException("FuncEval");

		// _successful or _aborted being set shows that an earlier Await has already run.
		if (_successful || _aborted)
			throw new InvalidOperationException("Attempt to call Await twice on FuncEval");

		var startTime = Stopwatch.StartNew();

		try
		{
			_successful = await AwaitFuncEvalCore(funcEvalTimeout);
		}
		catch (Exception ex)
		{
			// Errors from the core are reported and give false without the timeout exceptions
			// below. Dispose still runs through the finally block.
			_debugProcess.ReportDebugError(ex.StripTargetInvocationException(), false);
			return false;
		}
		finally
		{
			Dispose();
		}

		// A cross-thread stop takes precedence over a plain timeout. An unsuccessful evaluation
		// whose token was cancelled returns false without throwing.
		if (!_successful && _crossThreadNotications > 0)
			throw new CrossThreadTimeoutException();

		if (!_successful && !_cancelToken.IsCancellationRequested)
			throw new TimeoutException("Timed out");

		return _successful;
	}

	internal async Task<bool> AwaitFuncEvalCore(int funcEvalTimeout)
	{
		if (!_debugProcess.InternallyPaused)
			throw new InvalidOperationException("Cannot FuncEval - invalid state");

		if (FuncEvalThread == null)
			throw new InvalidOperationException("No FuncEval thread");

		if (!_debugProcess.IsAtSafePoint(FuncEvalThread.CorThread))
			throw new DebuggerUnsafePointException();

		var feThread = FuncEvalThread;

		bool usingBespokeThread = feThread == _debugProcess.BespokeFuncEvalThread;
		
		// A bespoke thread that is already set to run is taken to be busy, so this evaluation is
		// refused.
		if (usingBespokeThread && _debugProcess.BespokeFuncEvalThread.CorThread.DebugState == CorDebugThreadState.THREAD_RUN)
			throw new InvalidOperationException("Cannot FuncEval - invalid thread");

		// Recorded before any thread state changes, so Dispose can undo them if later steps throw.
		_pendingRestoreThread = feThread;
		_debugProcess.EnableCrossThreadNotification(true);

		if (!UseAllThreads)
		{
			// Outside all-threads mode, the process's threads are set to suspend, with the
			// FuncEval thread passed as the exception to that call.
			Process.CorProcess.SetAllThreadsDebugState(CorDebugThreadState.THREAD_SUSPEND, feThread.CorThread);

			if (DebugUtil.IsIpcDebuggerSafe)
			{
				foreach (var thread in _debugProcess.InfrastructureThreads)
				{
					try
					{
						if (thread?.MDbgThread?.CorThread != null)
						   thread.MDbgThread.CorThread.DebugState = CorDebugThreadState.THREAD_RUN;
					}
					catch (COMException ex)
					{
						// A COMException with this one error code is ignored for that thread; any
						// other code is rethrown.
						if (ex.ErrorCode != unchecked((int)0x8013132D))
							throw;
					}
				}
			}
		}
		else
		{
			// In all-threads mode the thread named "Main Thread" is suspended when the bespoke
			// thread is used or when the active thread is not the main thread.
			if (usingBespokeThread || _debugProcess.ActiveThread.Name != "Main Thread")
			{
				var mainThread = _debugProcess.Threads.FirstOrDefault(t => t.Name == "Main Thread");
				if (mainThread != null)
					mainThread.MDbgThread.CorThread.DebugState = CorDebugThreadState.THREAD_SUSPEND;					
			}
		}

		if (usingBespokeThread)
			_debugProcess.BespokeFuncEvalThread.CorThread.DebugState = CorDebugThreadState.THREAD_RUN;

		// Breakpoints are disabled so the evaluated code cannot stop on them. Dispose re-enables
		// the bound ones.
		foreach (MDbgBreakpoint bp in _debugProcess.Process.Breakpoints)
			bp.Enabled = false;

		// The active thread is captured here so it can be restored after a bespoke-thread
		// evaluation and used to choose which stacks to invalidate.
		var activeThread = Process.Threads.HaveActive ? _debugProcess.Process.Threads.Active : null;

		bool successful = false;

		var sw = Stopwatch.StartNew();

		// All exception stops are turned off during the evaluation; UpdateDebuggerOptions restores
		// them afterwards.
		_debugProcess.Debugger.Options.StopOnException = _debugProcess.Debugger.Options.StopOnExceptionEnhanced = _debugProcess.Debugger.Options.StopOnUnhandledException = false;

		Log.Trace("funceval", () => "FuncEval: " + Name + " Started");

		// Up to 100 stop events are handled. Each pass takes over the stop event and waits up to
		// funcEvalTimeout. The wait's true result, which comes from cancellation or timeout, ends
		// the loop without success.
		for (int i = 0; i < 100; i++)
		{
			_debugProcess.StealStopEvent();
			_funcEvalLog(_debugProcess.Process);

			if (await _debugProcess.InternalStopEvent.WaitAsync(_cancelToken, funcEvalTimeout).OnCancellation(true).OnTimeout(true))
			{
				break;
			}

			// Success requires the stop to be an EvalComplete stop for this particular CorEval;
			// any other stop is examined below.
			if (StoppedOnOurFuncEval())
			{
				successful = true;
				break;
			}

			if (Process.StopReason is CrossThreadStopReason)
			{
				Log.Trace("debugger", () => "FuncEval: " + Name + " CrossThreadStop " + Process.Threads.Active.Id);

				if (Log.IsTraceActive("funceval") && _debugProcess.InternallyPaused && Util.Try(() => (object)_debugProcess.Process.StopReason) is CrossThreadStopReason && _debugProcess.Process.Threads.HaveActive)
					LogStackTrace(feThread.Id);

				// Approval is asked for at most once, because the delegate is cleared after use.
				// If it is granted, every thread except the main and bespoke ones is set to run
				// and the loop waits again.
				if (_approveAllThreadsFunc != null && !UseAllThreads)
				{
					UseAllThreads = _approveAllThreadsFunc();
					_approveAllThreadsFunc = null;

					if (UseAllThreads)
					{
						Log.Trace("debugger", () => "FuncEval: " + Name + " CrossThreadStop - all threads liberated  "  + Process.Threads.Active.Id);

						foreach(var thread in _debugProcess.Threads.Concat(_debugProcess.InfrastructureThreads))
							if (thread.Name != "Main Thread" && !thread.IsBespokeFuncEval)
							{
								try
								{
									if (thread?.MDbgThread?.CorThread != null)
									   thread.MDbgThread.CorThread.DebugState = CorDebugThreadState.THREAD_RUN;
								}
								catch (Exception ex)
								{
									Log.Trace("debugger", () => "FuncEval: AllThreads Error - " + ex.WithoutWrappers().GetType().Name + " " + ex.WithoutWrappers().Message);
								}
							}

						continue;
					}
				}

				// A cross-thread stop that does not lead to freeing all threads ends the wait and
				// later causes CrossThreadTimeoutException.
				_crossThreadNotications++;
				break;
			}

			// Any other stop is only logged, and the loop waits for the next stop.
			Log.Trace("debugger", () => "FuncEval: " + Name + " " + "***Unexpected stop in FuncEval: " + Process.StopReason.GetType().Name + " " + Process.Threads.Active.Id + " XT=" + _crossThreadNotications + " SR=" + (Process.IsRunning ? "(running)" : Util.Try(() => (object)Process.StopReason) ?? "null"));
		}

		if (!successful)
		{
			Log.Trace("funceval", () => "FuncEval: " + Name + " failure 1. Cancel=" + _cancelToken.IsCancellationRequested + " " + "XT=" + _crossThreadNotications + " " + "SR=" + (Process.IsRunning ? "(running)" : Util.Try(() => (object)Process.StopReason) ?? "null"));

			// The grace wait tops the elapsed time up to about 300 ms. For example, after 120 ms
			// the grace is 180 and one extra wait is made. After 260 ms the grace is 40, which is
			// under 50, so the wait is skipped. It is also skipped after a cross-thread stop.
			var grace = (int)(300 - sw.ElapsedMilliseconds);

			if (grace > 50 && _crossThreadNotications == 0)
				await _debugProcess.InternalStopEvent.WaitAsync(grace).OnTimeout(true);

			if (StoppedOnOurFuncEval())
				Log.Trace("funceval", () => "FuncEval: " + Name + " - recovered.");
			else
			{
				Log.Trace("funceval", () => "FuncEval: " + Name + " failure 2 - aborting." + " " + "XT=" + _crossThreadNotications + " " + "SR=" + (Process.IsRunning ? "(running)" : Util.Try(() => (object)Process.StopReason) ?? "null"));

				if (Log.IsTraceActive("funceval") && _debugProcess.InternallyPaused && Util.Try(() => (object)_debugProcess.Process.StopReason) is CrossThreadStopReason)
				{
					if (_debugProcess.Process.Threads.HaveActive)
						LogStackTrace(feThread.Id);
				}

				// First escalation: abort the eval and allow one second for a stop.
				CorEval.Abort();
				_aborted = true;

				var timedOut = await _debugProcess.InternalStopEvent.WaitAsync(1000).OnTimeout(true);

				// If that wait timed out without all threads running, the process is stopped
				// asynchronously. If that stop arrives and is not this eval completing, all
				// threads are freed and one more second is allowed.
				if (timedOut && !UseAllThreads)
				{
					Log.Trace("funceval", () => "FuncEval: " + Name + " failure 3. Attempting AsyncStop to enable all threads." + " " + "XT=" + _crossThreadNotications + " " + "SR=" + (Process.IsRunning ? "(running)" : Util.Try(() => (object)Process.StopReason) ?? "null"));
					
					Process.AsyncStop();

					if (!await _debugProcess.InternalStopEvent.WaitAsync(1000).OnTimeout(true) && !StoppedOnOurFuncEval(true))
					{
						UseAllThreads = true;
						Log.Trace("funceval", () => "FuncEval: " + Name + " failure 4. Async stop successful - liberating all threads." + " " + "XT=" + _crossThreadNotications + " " + "SR=" + (Process.IsRunning ? "(running)" : Util.Try(() => (object)Process.StopReason) ?? "null"));


						if (Log.IsTraceActive("funceval") && _debugProcess.InternallyPaused && Util.Try(() => (object)_debugProcess.Process.StopReason) is AsyncStopStopReason)
						{
							if (_debugProcess.Process.Threads.HaveActive)
								LogStackTrace(feThread.Id);
						}

						Process.CorProcess.SetAllThreadsDebugState(CorDebugThreadState.THREAD_RUN, (_debugProcess.BespokeFuncEvalThread ?? feThread).CorThread);
						_debugProcess.StealStopEvent();
						_funcEvalLog(_debugProcess.Process);

						await _debugProcess.InternalStopEvent.WaitAsync(1000).OnTimeout(true);
					}
				}

				// If the process is still running, a rude abort is tried, with its errors
				// swallowed. If the process is still running 500 ms later, an async stop is
				// issued.
				if (!_debugProcess.InternallyPaused)
				{
					Log.Trace("funceval", () => "FuncEval: " + Name + " failure 5 - attempting rude abort." + " " + "XT=" + _crossThreadNotications + " " + "SR=" + (Process.IsRunning ? "(running)" : Util.Try(() => (object)Process.StopReason) ?? "null"));

					Util.Try(() => CorEval.RudeAbort());

					await _debugProcess.InternalStopEvent.WaitAsync(500).OnTimeout(true);

					if (!_debugProcess.InternallyPaused)
					{
						Log.Trace("funceval", () => "FuncEval: " + Name + " failure 6." + " " + "XT=" + _crossThreadNotications + " " + "SR=" + (Process.IsRunning ? "(running)" : Util.Try(() => (object)Process.StopReason) ?? "null"));

						Process.AsyncStop();

						await _debugProcess.InternalStopEvent.WaitAsync(500).OnTimeout(true);
					}
				}

				var start = Stopwatch.StartNew();

				// The loop runs at least ten passes and for at least two seconds. It resumes the
				// process with Go each pass, and stops early once the process is no longer
				// internally paused or this eval has completed.
				for (int i = 0; i < 10 || start.ElapsedMilliseconds < 2000; i++)
				{
					if (!_debugProcess.InternallyPaused || StoppedOnOurFuncEval(true))
					   break;

					Log.Trace("funceval", () => "FuncEval: " + Name + " failure 7." + " " + "XT=" + _crossThreadNotications + " " + "SR=" + (Process.IsRunning ? "(running)" : Util.Try(() => (object)Process.StopReason) ?? "null"));

					_debugProcess.StealStopEvent();

					Process.Go();

					await _debugProcess.InternalStopEvent.WaitAsync(1000).OnTimeout(true);
				}

				// Even a successful abort leaves successful false, so the method returns false.
				// Only a failure to abort throws.
				if (StoppedOnOurFuncEval(true))
					Log.Trace("funceval", () => "FuncEval: " + Name + " successful abortion." + " " + "XT=" + _crossThreadNotications + " " + "SR=" + (Process.IsRunning ? "(running)" : Util.Try(() => (object)Process.StopReason) ?? "null"));
				else
				{
					Log.Trace("funceval", () => "FuncEval: " + Name + " failure 8 (terminal)." + " " + "XT=" + _crossThreadNotications + " " + "SR=" + (Process.IsRunning ? "(running)" : Util.Try(() => (object)Process.StopReason) ?? "null"));
					throw new Exception("Cannot abort FuncEval: " + Name);
				}
			}
		}

		// Normal cleanup path: cross-thread notification and debugger options are restored,
		// threads are set back to run, and the pending marker is cleared so Dispose does not
		// repeat the work.
		_debugProcess.EnableCrossThreadNotification(false);
		_debugProcess.UpdateDebuggerOptions();

		Process.CorProcess.SetAllThreadsDebugState(CorDebugThreadState.THREAD_RUN, (_debugProcess.BespokeFuncEvalThread ?? feThread).CorThread);
		_pendingRestoreThread = null;

		// A bespoke-thread evaluation can change the active thread, so the earlier one is
		// restored; a failure to do so is ignored.
		if (usingBespokeThread && activeThread != null)
		{
			try
			{
				Process.Threads.Active = activeThread;
			}
			catch
			{
			}
		}

		_debugProcess.UpdateFuncEvalThreadState();

		// After an all-threads evaluation, every thread's stack is invalidated. Otherwise only the
		// FuncEval thread's stack walker is reset, and only when a thread was active before.
		if (UseAllThreads)
			_debugProcess.Process.Threads.InvalidateAllStacks();
		else if (activeThread != null)
			feThread.InvalidateStackWalker();

		if (UseAllThreads)
			_debugProcess.TryPopulateThreadData();

		Log.Trace("funceval", () => "FuncEval: " + Name + " Complete - successful = " + successful);

		return successful;
	}

	/// <summary>
	/// Writes the stack of the thread the process stopped on, along with the FuncEval thread id, to
	/// the "funceval" trace.
	/// </summary>
	private void LogStackTrace(int funcEvalThreadId)
	{
		var stopThread = _debugProcess.Process.Threads.Active;
		stopThread?.InvalidateStackWalker();

		if (stopThread == null)
			return;

		var stackTrace = GetDiagnosticStackTrace(stopThread);

		Log.Trace("funceval", () => "FuncEval: " + Name + " FeThread=" + funcEvalThreadId + " StopThread=" + stopThread.Id + " Stack Trace:" + stackTrace);
	}

	private string GetDiagnosticStackTrace(MDbgThread mThread)
	{
		var thread = new DebugThread(_debugProcess, mThread);

		if (thread == null)
			return "(no trace)";

		return string.Concat(thread.Stack.Select(f => Environment.NewLine + "    - " + f.ToString()));
	}

	/// <summary>
	/// The result is true only while the process is internally paused on an EvalComplete stop whose
	/// eval is this instance's CorEval.
	/// </summary>
	bool StoppedOnOurFuncEval(bool aborted = false)
	{
		if (!_debugProcess.InternallyPaused)
			return false;

		var eval = _debugProcess.Process.StopReason as EvalCompleteStopReason;

		return eval != null && eval.Eval == CorEval;
	}

	/// <summary>
	/// Dispose can be called more than once; later calls return at once. Each restore step is
	/// wrapped in Util.Try so that one failing step does not skip the others. Bound breakpoints are
	/// re-enabled individually, ignoring errors.
	/// </summary>
	public void Dispose()
	{
		if (IsDisposed)
			return;

		IsDisposed = true;

		if (_pendingRestoreThread != null)
		{
			var restoreThread = _pendingRestoreThread;
			_pendingRestoreThread = null;
			Util.Try(() => _debugProcess.EnableCrossThreadNotification(false));
			Util.Try(() => _debugProcess.UpdateDebuggerOptions());
			Util.Try(() => Process.CorProcess.SetAllThreadsDebugState(CorDebugThreadState.THREAD_RUN, (_debugProcess.BespokeFuncEvalThread ?? restoreThread).CorThread));
			Util.Try(() => _debugProcess.UpdateFuncEvalThreadState());
		}

		_debugProcess.InternalRegisterFuncEvalEnd(this);

		foreach (MDbgBreakpoint b in _debugProcess.Process.Breakpoints)
			if (b.IsBound)
			{
				try
				{
					b.Enabled = true;
				}
				catch
				{
				}
			}
	}
}
