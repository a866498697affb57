namespace LINQPad;

internal static class TaskExtensions
{
	/// <summary>Waits for the task and returns its result, throwing its own exception rather than an AggregateException.</summary>
	public static T GetResult<T> (this Task<T> task) => task.GetAwaiter().GetResult();
}
