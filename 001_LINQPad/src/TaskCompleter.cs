namespace LINQPad;

/// <summary>
/// Makes TaskCompletionSources, by default with continuations run asynchronously (so completing one
/// never runs a waiter's code on the completing thread).
/// </summary>
public static class TaskCompleter
{
	public static TaskCompletionSource<T> Create<T> (bool runContinuationsAsynchronously = true) =>
		new TaskCompletionSource<T> (runContinuationsAsynchronously ? TaskCreationOptions.RunContinuationsAsynchronously : TaskCreationOptions.None);

	public static TaskCompletionSource Create (bool runContinuationsAsynchronously = true) =>
		new TaskCompletionSource (runContinuationsAsynchronously ? TaskCreationOptions.RunContinuationsAsynchronously : TaskCreationOptions.None);

	/// <summary>Completes tcs as the finished task did: its result, its exceptions, or cancelled.</summary>
	public static bool TrySetFromTask<T> (this TaskCompletionSource<T> tcs, Task<T> task) =>
		task.IsCanceled ? tcs.TrySetCanceled ()
		: task.IsFaulted ? tcs.TrySetException (task.Exception.InnerExceptions)
		: tcs.TrySetResult (task.Result);
}
