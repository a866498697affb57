/*
 * Attaches to another process by id with ClrMD and samples every live managed thread's stack each
 * Interval milliseconds until Dispose signals the stop event. Each sample yields a whole-stack key
 * and a top-frame key, both prefixed with a blocked or running symbol. These keys bump counters
 * for the watched UI thread, or for worker threads unless the stack is a known idle wait. UI
 * samples also go into a capped, timestamped queue that GetLongUIWaitData groups over a time
 * window, and GetData renders the four counters.
 */
using Microsoft.Diagnostics.Runtime;

namespace LINQPad;

internal class RemoteProfiler : IActivatable, IDisposable
{
	public const int Interval = 10;
	const char BlockedSymbol = '■', UnblockedSymbol = '□';

    public static bool AllThreads => false; // compiletime for now

    ManualResetEventSlim _stop = new(false);
    DataTarget _target = null!;
    ClrRuntime _runtime = null!;
    int _threadID;
    /// <summary>
    /// Sample counts keyed by formatted stack text; the lock on _traces also guards
    /// _functionTraces, and the lock on _workerTraces guards _workerFunctionTraces.
    /// </summary>
    Dictionary<string, int> _traces = new(), _functionTraces = new(), _workerTraces = new(), _workerFunctionTraces = new();
    System.Diagnostics.Stopwatch _stopWatch = null!;

	const int RecentTraceCap = 500;

    /// <summary>
    /// Holds UI-thread samples only, two entries per sample (stack and top frame), so
    /// RecentTraceCap of 500 keeps about the last 250 samples.
    /// </summary>
    Queue<TimedEntry<string>> _recentTraceStrings = new();

	internal static string FormatTraces(Dictionary<string, int> traces)
	{
		int tot = traces.Values.Sum();
		// Keeps keys seen more than twice that either exceed Interval samples or exceed 0.1% of
		// the total; with 5000 samples a count of 4 (0.08%) is dropped, while 6 is kept and shown
		// as "6 (0.1%)".
		return string.Join("\r\n\r\n", from t in traces.OrderByDescending (t => t.Value) where t.Value > 2 && (t.Value > Interval || (decimal)t.Value / tot > .001m) select $"{t.Value} ({Math.Round(100 * (decimal)t.Value / tot, 1)}%)\r\n\t{t.Key}");
	}

	public string GetData()
	{
		// Holding both locks keeps each counter pair unchanged by the sampling loop while it is
		// formatted.
		lock (_traces)
		lock (_workerTraces)
			return $"""
			=== UI THREAD SAMPLING BY FUNCTION ===

			{FormatTraces(_functionTraces)}


			=== UI THREAD SAMPLING BY CALL STACK ===

			{FormatTraces(_traces)}


			=== WORKER THREAD SAMPLING BY FUNCTION ===

			{FormatTraces(_workerFunctionTraces)}


			=== WORKER THREAD SAMPLING BY CALL STACK ===

			{FormatTraces(_workerTraces)}
			""";
	}


	/// <summary>
	/// Blocks the calling thread until sampling stops; cancellation ends quietly, other failures
	/// are logged, and the runtime and target are always disposed and cleared.
	/// </summary>
	public void Run(int pid, int threadID)
	{
		try
		{
			RunCore(pid, threadID);
		}
        catch (OperationCanceledException) 
        {
        }
        catch (Exception ex)
        {
            Log.Write(ex);
        }
        finally
        {
            _runtime?.Dispose();
            _target?.Dispose();
            _runtime = null;
            _target = null;
        }
	}

	void RunCore(int pid, int threadID)
	{
		_threadID = threadID;
        _stopWatch = System.Diagnostics.Stopwatch.StartNew();
        // The false argument attaches without suspending the target, so it keeps running while
        // samples are taken.
        _target = DataTarget.AttachToProcess(pid, false);
        ClrMdWorkarounds.PatchDefaultAssembliesPath();
        // Only the first CLR found in the process is inspected.
        _runtime = _target.ClrVersions[0].CreateRuntime();

        // Wait returns true once _stop is set, which ends the loop; otherwise it times out after
        // Interval ms and another sample is taken.
        while (!_stop.Wait(Interval))
		{
			foreach(var t in GetStackInfo())
			{
				var sym = t.IsBlocked ? BlockedSymbol : UnblockedSymbol;
				// The blocked or running symbol is part of the key, so the same stack counts
				// separately when blocked and when running.
				var trace = $"{sym} {string.Join("\r\n\t\t", t.Stack)}";
				var functionTrace = $"{sym} Function: {t.Stack.First()}";


				if (t.ThreadID == _threadID)
				{
					lock(_recentTraceStrings)
					{
						_recentTraceStrings.Enqueue(new TimedEntry<string>("\t" + trace));
						_recentTraceStrings.Enqueue(new TimedEntry<string>("\t" + functionTrace));
						// Trims the oldest entries so the queue never exceeds RecentTraceCap.
						while (_recentTraceStrings.Count > RecentTraceCap)
							_recentTraceStrings.Dequeue();
					}

					lock (_traces)
					{
						// TryGetValue leaves count at 0 for a new key, so the first sighting
						// stores 1.
						_traces.TryGetValue(trace, out var count);
						_traces[trace] = count + 1;

						_functionTraces.TryGetValue(functionTrace, out count);
						_functionTraces[functionTrace] = count + 1;
					}
				}
				else if (trace.Contains("LowLevelLifoSemaphore.WaitForSignal") ||
					trace.Contains("AsyncOverSyncWithIoCancellation") ||
					trace.Contains("NamedPipeServerStream.WaitForConnection") ||
					trace.Contains("SystemEvents.WindowThreadProc") ||
					trace.Contains("GetMessageW"))
					continue;
				else
				{
					// Worker stacks containing idle-wait frames were skipped above, so only busy
					// or blocked workers are counted.
					lock (_workerTraces)
					{
						_workerTraces.TryGetValue(trace, out var count);
						_workerTraces[trace] = count + 1;

						_workerFunctionTraces.TryGetValue(functionTrace, out count);
						_workerFunctionTraces[functionTrace] = count + 1;
					}

				}
			}
		}


	}

	private static bool IsWindowsMessageLoopMethod(string s) => s == "Windows.Win32.PInvoke.WaitMessage" || s == "Interop+User32.WaitMessage";

	public string GetSnapshotAllThreads()
	{
		_target.DataReader.FlushCachedData();
		_runtime.FlushCachedData();
		var sb = new System.Text.StringBuilder();
		foreach (var thread in _runtime.Threads.Where(t => t.IsAlive))
		{
			var trace = thread.EnumerateStackTrace(false)
				.Take(40) // Limit the number of stack frames to prevent excessively long output
				.Where(f => f.Method?.Name != null && f.Method.Type?.Name != "LINQPad.UI.TestHarness") // Filter out <Main>'s stuff (though async Main is still visible)
				.Select(f => "\r\n\t" + f.ToString())
				.ToArray();


			if (trace.Any())
				sb.AppendLine($"Thread {thread.ManagedThreadId} {string.Join("", trace)}");
		}


		return sb.ToString();
	}

	ThreadInfo[] GetStackInfo()
	{
        // The runtime's flush leaves the reader's memory map as it was at attach; memory the target maps later would go unread.
        _target.DataReader.FlushCachedData();
        _runtime.FlushCachedData(); // make sure that we see the most recent changes
        return _runtime.Threads.Where(t => t.IsAlive).Select(targetThread =>
		{
			// Take(40) runs before the filters, so dropped frames still count toward the cap; the
			// remaining frames stop at RunMessageLoopInner and become Type.Method, with "→ "
			// marking modules outside a dotnet directory.
			var trace = EnumerateStackTrace(targetThread)
				.Take(40) // Limit the number of stack frames to prevent excessively long output
				.Where(f => f.Method?.Name != null && f.Method.Type?.Name != "LINQPad.UI.TestHarness") // Filter out <Main>'s stuff (though async Main is still visible)
				.TakeWhile(f => f.Method!.Name != "RunMessageLoopInner") // Trim out some of the bottom frames
				.Select(f => ((f.Method!.Type?.Module?.Name ?? "").Contains($"{GlobalConstants.DirSep}dotnet{GlobalConstants.DirSep}") ? "" : "→ ") + f.Method.Type?.Name + "." + f.Method.Name) // Delimit external calls from the source code
				.ToArray();

			if (!trace.Any()) return null; // Get rid of irrelevant entries

			var final = trace.Last();
			var last = "";
			var repeats = 0;
			// Only a run of the final frame is capped: repeats reaches 4 on its fifth consecutive
			// copy, so [A, F, F, F, F, F, F] becomes [A, F, F, F, F].
			trace = trace
				.TakeWhile(f => // Stop once the final frame has repeated four times in a row
				{
					if (f == last)
						repeats++;
					else repeats = 0;
					if (repeats == 4 && f == final)
						return false;
					last = f;
					return true;
				}).ToArray();

			// Threads whose stack came out empty returned null and are removed below.
			return new ThreadInfo(targetThread.ManagedThreadId, trace, IsBlocked(targetThread.State));
		}).Where(x => x != null).ToArray()!;
	}

	public string? GetLongUIWaitData(DateTime from, DateTime to, int delay, bool criticalControlFocused)
	{
		lock (_recentTraceStrings)
		{
			// Entries strictly inside the window are grouped by text, and only texts seen at least
			// twice are kept; top-frame entries come first, then higher counts.
			var rec = (from s in _recentTraceStrings where s.Time > @from && s.Time < to group s by s.Data into s
					   let g = s
					   let t = g.First()
					   select new {Count = g.Count(), Trace = t.Data})
					   .Where(g => g.Count >= 2)
					   .OrderByDescending (g => g.Trace.Contains("Function:"))
					   .ThenByDescending (g => g.Count)
					   .ToArray();


			// By precedence, criticalControlFocused alone produces a report, even with no grouped
			// entries; otherwise the leading entry must be blocked or the delay over 300 ms.
			// Entries start with a tab, so TrimStart comes before the symbol check.
			if (rec.Any() && (rec.First().Trace.TrimStart().StartsWith(BlockedSymbol) ||
							delay > 300) || criticalControlFocused)
				return $"{delay}ms at {to.ToLocalTime():HH:mm:ss}\r\n{string.Join("\r\n\r\n", from x in rec select "\t" + ((x.Count.ToString() + "× ").PadRight(4)) + x.Trace.TrimStart())}\r\n";

			return null;
		}
    }

	/// <summary>
	/// A thread counts as blocked when the runtime's TS_Interruptible bit (0x02000000, which ClrMD's ClrThreadState doesn't name) is set in its state flags.
	/// </summary>
	bool IsBlocked(ClrThreadState state) => ((int)state & 0x02000000) > 0; // Dotnet treats the transition to blocked specially

	IEnumerable<ClrStackFrame>EnumerateStackTrace(ClrThread thread) => thread.EnumerateStackTrace(false);

	/// <summary>
	/// Only signals the stop event; the sampling loop sees it at its next Wait, and the finally
	/// block in Run then releases ClrMD.
	/// </summary>
	public void Dispose() => _stop.Set();

	public record ThreadInfo(int ThreadID, string[] Stack, bool IsBlocked);

}
