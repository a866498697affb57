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

	/// <summary>The task's result, or valueIfCanceled when it is canceled.</summary>
	public static async Task<T> OnCancellation<T> (this Task<T> task, T valueIfCanceled = default)
	{
		try
		{
			return await task;
		}
		catch (OperationCanceledException)
		{
			return valueIfCanceled;
		}
	}

	/// <summary>Completes with valueIfCanceled when the task is canceled, else with its opposite.</summary>
	public static async Task<bool> OnCancellation (this Task task, bool valueIfCanceled)
	{
		try
		{
			await task;
			return !valueIfCanceled;
		}
		catch (OperationCanceledException)
		{
			return valueIfCanceled;
		}
	}

	/// <summary>The task's result, or valueOnError when it fails with an exception that the filter accepts.</summary>
	public static async Task<T> OnError<T> (this Task<T> task, Func<Exception, bool> filter, T valueOnError)
	{
		try
		{
			return await task;
		}
		catch (Exception ex) when (filter (ex))
		{
			return valueOnError;
		}
	}

	/// <summary>As GetResult, for callers that have made sure the wait can't deadlock (no UI thread awaits in the task).</summary>
	public static T GetResultAssertSafe<T> (this Task<T> task)
	{
		System.Diagnostics.Debug.Assert(task.IsCompleted || SynchronizationContext.Current == null, "Blocking on a task from a thread with a synchronization context can deadlock.");
		return task.GetAwaiter ().GetResult ();
	}

	/// <summary>The timeout, or none (Timeout.Infinite) while a debugger is attached to the program (Log.DisableTimeouts).</summary>
	public static int ToDebugTimeout (this int milliseconds) => Log.DisableTimeouts ? Timeout.Infinite : milliseconds;
}
