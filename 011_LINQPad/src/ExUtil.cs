/*
 * Runs a delegate and swallows any exception, returning a fallback instead: a value computed from
 * the exception, a fixed default, or the exception itself. The error can optionally be posted to
 * the current server. InTry is raised for the call and cleared in finally, so a nested Try resets
 * it to false when it returns.
 */
using LINQPad.ExecutionModel;

namespace LINQPad;

class ExUtil
{
	internal static bool InTry;

	public static T? Try<T>(Func<T?> func, Func<Exception, T> valueIfError, bool dumpException = false)
	{
		InTry = true;

		try
		{
			return func();
		}
		catch (Exception ex)
		{
			if (dumpException)
				Server.CurrentServer?.PostError(ex, true);

			return valueIfError(ex);
		}
		finally
		{
			InTry = false;
		}
	}

	public static T? Try<T>(Func<T> func, T? valueIfError = default(T), bool dumpException = false)
	{
		InTry = true;

		try
		{
			return func();
		}
		catch (Exception ex)
		{
			if (dumpException)
				Server.CurrentServer?.PostError(ex, true);

			// This is default(T) unless the caller passed a value.
			return valueIfError;
		}
		finally
		{
			InTry = false;
		}
	}

	public static Exception? Try(Action action, bool dumpException = false)
	{
		InTry = true;

		try
		{
			action();
			// A null result means the action completed without throwing.
			return null;
		}
		catch (Exception ex)
		{
			if (dumpException)
				Server.CurrentServer?.PostError(ex, true);

			return ex;
		}
		finally
		{
			InTry = false;
		}
	}
}
