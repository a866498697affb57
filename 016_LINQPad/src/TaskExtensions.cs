namespace LINQPad;

internal static class TaskExtensions
{
	/// <summary>Waits for the task and returns its result, throwing its own exception rather than an AggregateException.</summary>
	public static T GetResult<T> (this Task<T> task) => task.GetAwaiter().GetResult();

	/// <summary>Lets the task run on; a fault (other than cancellation) goes to Program.HandleException.</summary>
	public static async void ReportErrors (this Task task)
	{
		try
		{
			await task;
		}
		catch (OperationCanceledException) { }
		catch (Exception ex)
		{
			Program.HandleException (ex);
		}
	}

	/// <summary>As GetResult, for callers that have made sure the wait can't deadlock (no UI thread awaits in the task).</summary>
	public static T GetResultAssertSafe<T> (this Task<T> task)
	{
		System.Diagnostics.Debug.Assert(task.IsCompleted || SynchronizationContext.Current == null, "Blocking on a task from a thread with a synchronization context can deadlock.");
		return task.GetAwaiter ().GetResult ();
	}
}
