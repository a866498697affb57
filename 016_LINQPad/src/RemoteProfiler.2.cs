/*
 * Samples one managed thread of another process through ClrMD every Interval milliseconds. Each
 * sample is counted twice, once by its whole call stack and once by its top function. It is also
 * queued with a timestamp for short-term analysis. Run blocks until Dispose sets the stop event,
 * and then releases the ClrMD objects. GetData, GetLongUIWaitData and GetSnapshotAllThreads read
 * these results from other threads under the same locks that the sampling loop takes.
 */
using LINQPad.ExecutionModel;
using LINQPad.UI;
using Microsoft.Diagnostics.Runtime;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace LINQPad
{
	internal class DummyEntryPoint
	{
		static void Main()
		{
		}		
	}

	internal class RemoteProfiler : IActivatable, IDisposable
	{
		/// <summary>
		/// Stack is ordered top frame first. IsBlocked comes from the SYNCHRONIZED bit of the
		/// thread state.
		/// </summary>
		public record ThreadInfo (string[] Stack, bool IsBlocked);

		/// <summary>
		/// Dispose sets this event, so the next Wait in RunCore returns true and ends the loop.
		/// </summary>
		ManualResetEventSlim _stop = new ManualResetEventSlim(false);

		/// <summary>
		/// Keys are full stack strings prefixed with the blocked or unblocked symbol, and values
		/// are sample counts. The lock on _traces also guards _functionTraces.
		/// </summary>
		Dictionary<string, int> _traces = new Dictionary<string, int>();
		Dictionary<string, int> _functionTraces = new Dictionary<string, int>();

		public string GetData()
		{
			lock (_traces)
			{
				// Totals are used for percentages. An entry is listed only with more than 2
				// samples and either more than Interval (10) samples or over 0.1% of the total.
				// For example, 5 of 10000 samples (0.05%) is dropped.
				var tot = _traces.Values.Sum();
				var ftot = _functionTraces.Values.Sum();

				return
					"=== UI THREAD SAMPLING BY FUNCTION ===\r\n\r\n" +
					string.Join("\r\n\r\n", _functionTraces.OrderByDescending(t => t.Value)
						.Where(t => t.Value > 2 && (t.Value > Interval || (decimal)t.Value / ftot > .001m))
						.Select(t => t.Value + " (" + Math.Round(t.Value / (decimal)ftot * 100m, 1) + "%)\r\n\t" + t.Key)) +
					"\r\n\r\n\r\n" +
					"=== UI THREAD SAMPLING BY CALL STACK ===\r\n\r\n" +
					string.Join("\r\n\r\n", _traces.OrderByDescending(t => t.Value)
						.Where(t => t.Value > 2 && (t.Value > Interval || (decimal)t.Value / tot > .001m))
						.Select(t => t.Value + " (" + Math.Round(t.Value / (decimal)tot * 100m, 1) + "%)\r\n\t" + t.Key));
			}
		}
				
		/// <summary>
		/// A cancellation ends the run silently, while other exceptions are logged. Either way the
		/// finally block disposes and clears the runtime and the target.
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
		
		DataTarget _target;
		ClrRuntime _runtime;
		int _threadID;
		Stopwatch _stopWatch;
		
		void RunCore(int pid, int threadID)
		{
			_threadID = threadID;
			_stopWatch = Stopwatch.StartNew();

			// Arm64 uses a separate attach helper. Otherwise the process is attached without
			// suspending it, so it keeps running while it is sampled.
			if (RuntimeInformation.ProcessArchitecture == Architecture.Arm64)
				_target = ClrMdExtensions.Arm64Target.AttachToProcess(pid);
			else
				_target = DataTarget.AttachToProcess(pid, suspend: false);

			// Only the first CLR loaded in the process is inspected.
			_runtime = _target.ClrVersions[0].CreateRuntime();

			// Wait returns false on timeout, so a sample is taken every Interval ms until stop is
			// set.
			while (!_stop.Wait(Interval))
			{
				foreach ((var stack, var isBlocked) in GetStackInfo())
				{
					string blockIcon = (isBlocked ? BlockedSymbol : UnblockedSymbol) + " ";
					string trace = blockIcon + string.Join("\r\n\t\t", stack);
					string ftrace = blockIcon + "Function: " + stack.First();

					lock (_recentTraceStrings)
					{
						_recentTraceStrings.Enqueue(new ("\t" + trace));
						_recentTraceStrings.Enqueue(new ("\t" + ftrace));

						// Two entries are enqueued per sample, so old entries are dequeued until
						// the queue holds at most 500.
						while (_recentTraceStrings.Count > 500)
							_recentTraceStrings.Dequeue();
					}

					lock (_traces)
					{
						// TryGetValue leaves t at 0 for a new key, so the first sighting stores 1.
						_traces.TryGetValue(trace, out int t);
						_traces[trace] = t + 1;

						_functionTraces.TryGetValue(ftrace, out t);
						_functionTraces[ftrace] = t + 1;
					}
				}
			}
		}
		
		
		/// <summary>
		/// Frames in which the UI thread is waiting idle for messages; GetLongUIWaitData leaves
		/// them out.
		/// </summary>
		static bool IsWindowsMessageLoopMethod(string s) => s switch
		{
			"Windows.Win32.PInvoke.WaitMessage" => true,			
			"Interop+User32.WaitMessage" => true,
			_ => false
		};
		
		
		
		
		public string GetSnapshotAllThreads()
		{
			// Cached ClrMD data is flushed so that threads and stacks reflect the process as it is
			// now.
			_runtime.FlushCachedData();

			var sb = new StringBuilder();
			
			foreach (var t in _runtime.Threads.Where(t => t.IsAlive))
			{
				var stack = EnumerateStackTrace(t).Take(40).Where(f => f.Method?.Name != null && f.Method.Type?.Name != "LINQPad.UI.TestHarness").Select(f => "\r\n\t" + f).ToArray();
				
				if (stack.Any())
					sb.AppendLine($"Thread {t.ManagedThreadId} {string.Concat(stack)}");
			}
			
			return sb.ToString();
		}


		/// <summary>
		/// Only the live thread whose managed ID equals _threadID is read, so the result is empty
		/// if that thread has exited.
		/// </summary>
		ThreadInfo[] GetStackInfo()
		{
			_runtime.FlushCachedData();

			return
				_runtime.Threads.Where(t => t.ManagedThreadId == _threadID && t.IsAlive).Select(targetThread =>
				{
					var stack =
						EnumerateStackTrace(targetThread).Take(40).Where(f => f.Method?.Name != null && f.Method.Type?.Name != "LINQPad.UI.TestHarness")
						.TakeWhile(f => f.Method.Name != "RunMessageLoopInner")
						.Select(f => ((f.Method.Type?.Module?.Name ?? "").Contains($"{GlobalConstants.DirSep}dotnet{GlobalConstants.DirSep}") ? "" : "→ ") + f.Method.Type?.Name + "." + f.Method.Name).ToArray();
					
					if (!stack.Any()) return null;
					
					// Long runs of the bottom frame are cut short. With [A, R, R, R, R, R, R] and
					// final R, repeats reaches 4 at the fifth R, so TakeWhile keeps A and four R.
					var final = stack.Last();
					var last = "";
					int repeats = 0;
					
					stack = stack.TakeWhile(f =>
					{
						if (f == last)
							repeats++;
						else
							repeats = 0;
	
						if (repeats == 4 && f == final)
							return false;
							
						last = f;
						
						return true;
					}).ToArray();
					
					return new ThreadInfo(stack, IsBlocked(targetThread.State));
				}).Where(x => x != null).ToArray();
		}
		
		Queue<TimedEntry<string>> _recentTraceStrings = new Queue<TimedEntry<string>>();
		
		public string GetLongUIWaitData(DateTime from, DateTime to, int delay, bool criticalControlFocused)
		{
			lock (_recentTraceStrings)
			{
				// Entries strictly between from and to (UTC, like TimedEntry.Time) are grouped by
				// exact text and kept if seen at least twice, with function entries first and then
				// by count.
				var longWaits =
					_recentTraceStrings.Where(s => s.Time > from && s.Time < to && !IsWindowsMessageLoopMethod(TopFrame(s.Data))).GroupBy(s => s.Data).Select
						(s => new { Count = s.Count(), Trace = s.First().Data }).Where(g => g.Count >= 2).OrderByDescending(g => g.Trace.Contains("Function:")).ThenByDescending(g => g.Count).ToArray();

				// Reports only when there are such waits and the first is blocked, delay exceeds
				// 300 ms, or criticalControlFocused is set.
				if (longWaits.Any() && (longWaits.First().Trace.TrimStart().StartsWith(BlockedSymbol) || delay > 300) | criticalControlFocused)
					return
						delay + "ms at " + to.ToLocalTime().ToString("HH:mm:ss") + "\r\n" + string.Join("\r\n\r\n", longWaits.Select(x => "\t" + (x.Count + "× ").PadRight(4) + x.Trace.TrimStart()))+ "\r\n";
						
				return null;
			}
		}

		/// <summary>
		/// Strips tabs, the block symbol, "Function: " and "→ ", then keeps the first line. For
		/// example "\t■ Function: → A.B" gives "A.B".
		/// </summary>
		static string TopFrame(string entry)
		{
			var s = entry.TrimStart('\t').TrimStart(BlockedSymbol, UnblockedSymbol).TrimStart();
			if (s.StartsWith("Function: ")) s = s.Substring("Function: ".Length);
			if (s.StartsWith("→ ")) s = s.Substring("→ ".Length);
			int i = s.IndexOf("\r\n");
			return i < 0 ? s : s.Substring(0, i);
		}

		bool IsBlocked(ClrThreadState state) => ((int)state & SYNCHRONIZED) > 0;

		IEnumerable<ClrStackFrame> EnumerateStackTrace(ClrThread thread)
		{
			return thread.EnumerateStackTrace(includeContext: false);
		}

		

		public void Dispose()
		{
			_stop.Set();
		}

		/// <summary>
		/// Bit mask tested against ClrThreadState by IsBlocked.
		/// </summary>
		const int SYNCHRONIZED = 0x02000000;

		const char BlockedSymbol = '■';

		const char UnblockedSymbol = '□';

		public const bool AllThreads = false;

		/// <summary>
		/// Used in milliseconds for sampling and as a count threshold in GetData.
		/// </summary>
		public const int Interval = 10;
	}

	/// <summary>
	/// Pairs a value with the UTC time at which it was created.
	/// </summary>
	class TimedEntry<T>
	{
		public DateTime Time;
		public T Data;

		public TimedEntry(T data)
		{
			Data = data;
			Time = DateTime.UtcNow;
		}
	}
}
