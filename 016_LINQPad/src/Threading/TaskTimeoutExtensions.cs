namespace LINQPad.Threading;

internal static class TaskTimeoutExtensions
{
	/// <summary>The task's result, or a TimeoutException if it takes longer than the given milliseconds.</summary>
	public static async Task<T> WithTimeout<T> (this Task<T> task, int milliseconds)
	{
		if (await Task.WhenAny (task, Task.Delay (milliseconds)).ConfigureAwait (false) != task)
		{
			// A lock that's granted after we gave up is released at once.
			_ = task.ContinueWith (t => (t.Result as IDisposable)?.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
			throw new TimeoutException ($"The operation did not complete within {milliseconds} ms.");
		}
		return await task.ConfigureAwait (false);
	}
}
