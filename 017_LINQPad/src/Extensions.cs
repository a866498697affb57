/*
 * The part's own helper methods under the program's class name Extensions (LINQPad.Extensions): small task and
 * exception helpers that the part's files call, and Dump called by class name.
 */
using System.Reflection;

namespace LINQPad;

internal static class Extensions
{
	/// <summary>Completes with the task's exception when it fails (or is canceled), with null when it succeeds; never throws.</summary>
	public static async Task<Exception> OnAnyError (this Task task)
	{
		try
		{
			await task.ConfigureAwait (false);
			return null;
		}
		catch (Exception ex)
		{
			return ex;
		}
	}

	/// <summary>The task's result, or valueOnError when it fails (or is canceled); never throws.</summary>
	public static async Task<T> OnAnyError<T> (this Task<T> task, T valueOnError = default)
	{
		try
		{
			return await task.ConfigureAwait (false);
		}
		catch (Exception)
		{
			return valueOnError;
		}
	}

	/// <summary>Completes with selector's result for the task's exception (null when it succeeds); never throws.</summary>
	public static async Task<T> OnAnyError<T> (this Task task, Func<Exception, T> selector) => selector (await task.OnAnyError ().ConfigureAwait (false));

	/// <summary>Lets the task run on unobserved: a fault is logged rather than thrown.</summary>
	public static async void IgnoreErrors (this Task task)
	{
		try
		{
			await task.ConfigureAwait (false);
		}
		catch (Exception ex)
		{
			Log.Write (ex, "IgnoreErrors");
		}
	}

	/// <summary>The exception inside AggregateException and TargetInvocationException wrappers.</summary>
	public static Exception WithoutWrappers (this Exception ex)
	{
		while (ex.InnerException != null && (ex is AggregateException || ex is TargetInvocationException))
			ex = ex.InnerException;
		return ex;
	}

	/// <summary>The task's result, or valueIfCancelled when it is canceled.</summary>
	public static async Task<T> OnCancellation<T> (this Task<T> task, T valueIfCancelled = default)
	{
		try { return await task; }
		catch (OperationCanceledException) { return valueIfCancelled; }
	}

	/// <summary>default(T) when the task completes, valueIfCancelled when it is canceled.</summary>
	public static async Task<T> OnCancellation<T> (this Task task, T valueIfCancelled)
	{
		try { await task; return default; }
		catch (OperationCanceledException) { return valueIfCancelled; }
	}

	/// <summary>The task's result, or valueIfTimedOut when it fails with a TimeoutException.</summary>
	public static async Task<T> OnTimeout<T> (this Task<T> task, T valueIfTimedOut)
	{
		try { return await task; }
		catch (TimeoutException) { return valueIfTimedOut; }
	}

	/// <summary>default(T) when the task completes, valueIfTimedOut when it fails with a TimeoutException.</summary>
	public static async Task<T> OnTimeout<T> (this Task task, T valueIfTimedOut)
	{
		try { await task; return default; }
		catch (TimeoutException) { return valueIfTimedOut; }
	}

	/// <summary>The task's result, or valueIfError when it fails with an exception that the predicate accepts.</summary>
	public static async Task<T> OnError<T> (this Task<T> task, Func<Exception, bool> predicate, T valueIfError)
	{
		try { return await task; }
		catch (Exception ex) when (predicate (ex)) { return valueIfError; }
	}

	/// <summary>The task's result, or selector's value for its exception when it fails with one that the predicate accepts.</summary>
	public static async Task<T> OnErrorSelect<T> (this Task<T> task, Func<Exception, bool> predicate, Func<Exception, T> selector)
	{
		try { return await task; }
		catch (Exception ex) when (predicate (ex)) { return selector (ex); }
	}

	/// <summary>Completes with the task, or is canceled when the token is (the task itself runs on).</summary>
	public static Task<T> WithCancellation<T> (this Task<T> task, CancellationToken cancelToken) => task.WaitAsync (cancelToken);

	/// <summary>Completes with the task, or fails with a TimeoutException once the milliseconds have passed.</summary>
	public static Task WithTimeout (this Task task, int milliseconds) => task.WaitAsync (TimeSpan.FromMilliseconds (milliseconds.ToDebugTimeout ()));

	/// <summary>
	/// The task's result, or a TimeoutException once the milliseconds have passed; with evenWhenDebugging the timeout holds
	/// also while timeouts are switched off (Log.DisableTimeouts).
	/// </summary>
	public static Task<T> WithTimeout<T> (this Task<T> task, int milliseconds, bool evenWhenDebugging) =>
		task.WaitAsync (TimeSpan.FromMilliseconds (evenWhenDebugging ? milliseconds : milliseconds.ToDebugTimeout ()));

	/// <summary>The timeout, or none while timeouts are switched off (Log.DisableTimeouts).</summary>
	public static int ToDebugTimeout (this int milliseconds) => Log.DisableTimeouts ? Timeout.Infinite : milliseconds;

	/// <summary>Dumps the object under the description (called by class name, so not an extension method here).</summary>
	public static T Dump<T> (T o, string description) => o.Dump (description);
}
