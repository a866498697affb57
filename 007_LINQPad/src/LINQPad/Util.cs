using System;
using System.Runtime.Loader;

namespace LINQPad
{
	class Util
	{
		/// <summary>
		/// Runs func and maps any exception to a fallback value; dumpException is accepted but
		/// never read.
		/// </summary>
		public static T Try<T> (Func<T> func, Func<Exception, T> valueIfError, bool dumpException = false)
		{
			try
			{
				return func ();
			}
			catch (Exception ex)
			{
				return valueIfError (ex);
			}
		}

		public static T Try<T> (Func<T> func, T valueIfError = default(T), bool dumpException = false)
		{
			try
			{
				return func ();
			}
			catch
			{
				return valueIfError;
			}
		}

		/// <summary>
		/// Returns the caught exception, or null when the action completed.
		/// </summary>
		public static Exception Try (Action action, bool dumpException = false)
		{
			try { action (); return null; }
			catch (Exception ex)
			{
				return ex;
			}
		}
	}

}
