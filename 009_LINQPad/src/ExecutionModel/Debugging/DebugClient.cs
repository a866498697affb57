using System;
using System.Threading;
using System.Threading.Tasks;

namespace LINQPad.ExecutionModel.Debugging {
	/// <summary>
	/// DebugClient exposes an asynchronous API to allow querying the state of a DebugProcess, running on the client, managed through a ProcessClient.
	/// </summary>
	/// <remarks>
	/// 
	/// <para>Almost all methods in this class return tasks. Although any debugger operation that requires remote communication is necessarily
	/// asynchronous, much of the time this information is available immediately (ie, in cases where the data had already been requested and has been
	/// sent to us by the debuggee), so in such cases a completed task is returned.</para>
	/// 
	/// <para>Sequencing a number of calls to the debugger can be tricky, so it's essential to understand how task queuing works (see the remarks in DebugProcess).</para>
	/// 
	/// <para>Note that most properties are not tied to an async call. This simply caches the last return value given to the client. For this reason, any such properties cannot
	/// be relied upon if the user has externally changed them since the last call. Note that such an event is quite common: the user could have clicked 'pause' or 'resume'
	/// in the GUI, or the user's program might have paused immediately on start-up.</para>
	/// 
	/// </remarks>
	internal class DebugClient : IDisposable {
		/// <summary>
		/// Owned by this client: every member forwards to it, Dispose disposes it, and IsDisposed
		/// reports its state.
		/// </summary>
		readonly DebugProcess _debugProcess;

		public DebugClient(RunnableQuery query, ProcessClient processClient) {
			_debugProcess = new DebugProcess(query, processClient);
		}

		/// <summary>
		/// Gets a value indicating whether this instance is disposed.
		/// </summary>
		public bool IsDisposed => _debugProcess.IsDisposed;

		public bool IsAttached => _debugProcess.IsAttached;

		/// <summary>
		/// Exposes DebugProcess.UserStopEvent as a raw WaitHandle rather than a task.
		/// </summary>
		public WaitHandle StopEvent => _debugProcess.UserStopEvent;
		
		/// <summary>
		/// Write-only here. The value goes straight to DebugProcess and cannot be read back through
		/// this class.
		/// </summary>
		public bool BreakOnFirstChanceExceptions {
			set { _debugProcess.BreakOnFirstChanceExceptions = value; }
		}

		public bool BreakOnUnhandledExceptions {
			set { _debugProcess.BreakOnUnhandledExceptions = value; }
		}

		/// <summary>
		/// Gets a value indicating whether the user has paused the debuggee.
		/// </summary>
		public bool IsPaused => _debugProcess.UserPaused;

		/// <summary>
		/// Read from a different flag than IsPaused, so the two can disagree.
		/// </summary>
		public bool IsInternallyPaused => _debugProcess.InternallyPaused;

		public Task<bool> AttachAsync(bool breakImmediately) => _debugProcess.AttachAsync(breakImmediately);

		public Task DetachAsync() => _debugProcess.DetachAsync();

		public Task<bool> PauseAsync() => _debugProcess.UserPauseAsync();

		/// <summary>
		/// Resumes execution of the debuggee.
		/// </summary>
		public Task ResumeAsync() => _debugProcess.UserResumeAsync();

		/// <summary>
		/// Returns a task even though the name lacks Async. Ordering follows DebugProcess task
		/// queuing.
		/// </summary>
		public Task Step(bool stepInto, bool stepOut) => _debugProcess.Step(stepInto, stepOut);

		public DebugThread[] Threads => _debugProcess.Threads;

		public void Dispose() {
			_debugProcess.Dispose();
		}
	}
}
