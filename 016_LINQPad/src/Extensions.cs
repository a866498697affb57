/*
 * Small extension methods that the part's files call.
 */

namespace LINQPad;

internal static class Extensions
{
	public static bool IsEmpty (this string s) => string.IsNullOrEmpty (s);
	public static bool IsNotEmpty (this string s) => !string.IsNullOrEmpty (s);

	/// <summary>The text cut to at most maxLength characters, ending in "..." when it was cut.</summary>
	public static string TrimTo (this string s, int maxLength) => StringUtil.TrimTo (s, maxLength, true, 3);

	/// <summary>Completes with true if the task failed (logging the fault when log is true), false if it succeeded.</summary>
	public static async Task<bool> OnAnyError (this Task task, bool log = true)
	{
		try
		{
			await task.ConfigureAwait (false);
			return false;
		}
		catch (Exception ex)
		{
			if (log) Log.Write (ex);
			return true;
		}
	}

	/// <summary>The exception's type, message and stack trace, with its inner exceptions.</summary>
	public static string GetExceptionInfo (this Exception ex)
	{
		var sb = new System.Text.StringBuilder();
		for (var e = ex; e != null; e = e.InnerException)
		{
			if (e != ex) sb.Append ("\r\n--- Inner: ");
			sb.Append (e.GetType().FullName).Append (": ").Append (e.Message).Append ("\r\n").Append (e.StackTrace);
		}
		return sb.ToString();
	}
}
