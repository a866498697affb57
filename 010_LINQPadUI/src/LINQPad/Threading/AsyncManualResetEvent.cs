namespace LINQPad.Threading;

/// <summary>
/// An event that tasks can await: Set releases every waiter (and later ones, until Reset). A wait with a timeout
/// throws TimeoutException when the time runs out, and one with a token OperationCanceledException when it is cancelled.
/// </summary>
class AsyncManualResetEvent
{
	volatile TaskCompletionSource<bool> _tcs = new (TaskCreationOptions.RunContinuationsAsynchronously);

	public AsyncManualResetEvent (bool initialState = false)
	{
		if (initialState) Set();
	}

	public bool IsSet => _tcs.Task.IsCompleted;

	public Task WaitAsync() => _tcs.Task;

	public Task WaitAsync (int millisecondsTimeout) => WaitAsync (CancellationToken.None, millisecondsTimeout);

	public Task WaitAsync (CancellationToken cancelToken, int millisecondsTimeout) =>
		_tcs.Task.WaitAsync (millisecondsTimeout == Timeout.Infinite ? Timeout.InfiniteTimeSpan : TimeSpan.FromMilliseconds (millisecondsTimeout), cancelToken);

	public void Set() => _tcs.TrySetResult (true);

	public void Reset()
	{
		while (true)
		{
			var tcs = _tcs;
			if (!tcs.Task.IsCompleted || Interlocked.CompareExchange (ref _tcs, new (TaskCreationOptions.RunContinuationsAsynchronously), tcs) == tcs)
				return;
		}
	}
}
