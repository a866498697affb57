namespace LINQPad;

/// <summary>A task started on the first request (with that request's cancellation token) and shared afterwards.</summary>
internal class LazyTask<T>
{
	readonly Func<CancellationToken, Task<T>> _factory;
	readonly object _locker = new ();
	Task<T> _task;

	public LazyTask (Func<CancellationToken, Task<T>> factory) => _factory = factory;

	/// <summary>True once the task has finished successfully.</summary>
	public bool HasValue => _task?.IsCompletedSuccessfully == true;

	public Task<T> GetValue (CancellationToken cancelToken)
	{
		lock (_locker)
		{
			// A cancelled or faulted run is started again on the next request.
			if (_task == null || _task.IsCanceled || _task.IsFaulted) _task = _factory (cancelToken);
			return _task;
		}
	}
}
