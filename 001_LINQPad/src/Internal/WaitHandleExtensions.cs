namespace LINQPad.Internal;

static class WaitHandleExtensions
{
	/// <summary>
	/// A task that completes when the handle is signalled.
	/// </summary>
	public static Task ToTask(this WaitHandle handle)
	{
		var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		RegisteredWaitHandle registration = null;
		registration = ThreadPool.RegisterWaitForSingleObject(handle, (_, _) =>
		{
			tcs.TrySetResult(true);
			registration?.Unregister(null);
		}, null, Timeout.Infinite, true);
		return tcs.Task;
	}
}
