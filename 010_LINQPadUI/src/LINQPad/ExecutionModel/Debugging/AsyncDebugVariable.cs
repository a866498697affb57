/*
 * Base class for debug variables whose value needs work on the debugger side. The first
 * GetValueSafe call starts GetValueCore through the process's EvalOnDebugger. The resulting task
 * is cached under a lock, so later callers share the same task.
 */
#nullable enable

using System.Threading;
using System.Threading.Tasks;

namespace LINQPad.ExecutionModel.Debugging;

internal abstract class AsyncDebugVariable : DebugVariable
{
	private readonly object _locker = new object();
	private Task<DebugValue?>? _debugValue;

	protected AsyncDebugVariable(DebugProcess debugProcess, string name)
		: base(debugProcess, name)
	{
	}

	protected abstract Task<DebugValue?> GetValueCore(CancellationToken cancelToken);

	public sealed override bool IsSynchronous => false;

	public sealed override Task<DebugValue?> GetValueSafe(CancellationToken cancelToken)
	{
		if (!_debugProcess.IsDiagnosticMode)		
			DebugProcess.AssertSafe();

		// A request that is already cancelled returns null without caching anything, so a later
		// call still starts a real evaluation.
		if (cancelToken.IsCancellationRequested)
			return Task.FromResult<DebugValue?>(null);

		lock (_locker)
		{
			// Once a task exists it is returned for every later call, even one with a different
			// token. The value is therefore computed at most once per instance.
			if (_debugValue != null) return _debugValue;

			return _debugValue =
				_debugProcess.EvalOnDebugger("Get " + GetType().Name, default(DebugValue?), ct =>
				{
					// The evaluation is cancelled by either the debugger's own token or the
					// caller's token. The linked source is disposed when the task finishes,
					// whatever the outcome.
					var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, cancelToken);
					var task = GetValueCore(cts.Token);
					task.ContinueWith(_ => cts.Dispose(), TaskScheduler.Default);
					return task;
				}
			);
		}
	}
}
