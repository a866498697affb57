/*
 * Runs delegates while catching exceptions, returning a fallback value or the exception, and sets
 * the static InTry flag for the duration of each call.
 */
namespace LINQPad;

internal class UtilCore
{
	internal static bool InTry = false;

	public static T Try<T>(Func<T> func, Func<Exception, T> valueIfError)
	{
		InTry = true;
		try
		{
			return func();
		}
		catch (Exception ex)
		{
			return valueIfError(ex);
		}
		finally
		{
			InTry = false;
		}
	}
	
	/// <summary>
	/// attempts counts total calls: with 3, a failing func runs three times with no delay, then
	/// valueIfError is returned.
	/// </summary>
	public static T Try<T>(Func<T> func, T valueIfError = default, int attempts = 1)
	{
		for (var i = 1; ; i++)
		{
			try
			{
				InTry = true;
				
				var result = func();
				InTry = false;
				
				return result;
			}
			catch
			{
				if (i == attempts)
					return valueIfError;
			}
			finally
			{
				InTry = false;
			}
		}
	}

	public static Exception Try(Action action)
	{
		InTry = true;
		
		try
		{
			action();
		}
		catch (Exception ex)
		{
			return ex;
		}
		finally
		{
			InTry = false;
		}
		
		return null;
	}
}
