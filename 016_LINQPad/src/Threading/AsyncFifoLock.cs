namespace LINQPad.Threading;

/// <summary>
/// An async lock that lets waiters in the order they asked (first in, first out).
/// </summary>
internal class AsyncFifoLock
{
	readonly Queue<TaskCompletionSource<IDisposable>> _waiters = new ();
	bool _taken;

	/// <summary>Completes when the lock is ours; disposing the result releases it to the next waiter.</summary>
	public Task<IDisposable> EnterAsync ()
	{
		lock (_waiters)
		{
			if (!_taken)
			{
				_taken = true;
				return Task.FromResult<IDisposable> (new Releaser (this));
			}
			var tcs = new TaskCompletionSource<IDisposable> (TaskCreationOptions.RunContinuationsAsynchronously);
			_waiters.Enqueue (tcs);
			return tcs.Task;
		}
	}

	void Release ()
	{
		lock (_waiters)
		{
			// A waiter that gave up (its task was cancelled or timed out elsewhere) is skipped.
			while (_waiters.Count > 0)
				if (_waiters.Dequeue().TrySetResult (new Releaser (this)))
					return;
			_taken = false;
		}
	}

	class Releaser (AsyncFifoLock owner) : IDisposable
	{
		int _disposed;
		public void Dispose () { if (Interlocked.Exchange (ref _disposed, 1) == 0) owner.Release(); }
	}
}
