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

		/// <summary>
		/// A sign-in token for a database or service connection.
		/// </summary>
		public interface IAuthenticationToken
		{
			string AccessToken { get; }
			DateTimeOffset ExpiresOn { get; }
			/// <summary>How long getting the token took, sign-in UI included.</summary>
			TimeSpan UILatency { get; }
		}

		/// <summary>
		/// Sign-in through MSAL (see MSALBridge).
		/// </summary>
		public static class MSAL
		{
			public enum Prompt { Default, Consent, Create, ForceLogin, NoPromptUnlessNecessary, SelectAccount }

			public class AuthenticationResult : IAuthenticationToken
			{
				public string AccessToken { get; init; }
				public DateTimeOffset ExpiresOn { get; init; }
				public TimeSpan UILatency { get; init; }
			}
		}

		/// <summary>
		/// Sign-in through the older Active Directory library.
		/// </summary>
		public static class ActiveDirectory
		{
			public enum PromptBehavior { Auto, Always, RefreshSession }
		}

		/// <summary>The load context that the program's own assemblies run in.</summary>
		public static System.Runtime.Loader.AssemblyLoadContext AssemblyLoadContext =>
			System.Runtime.Loader.AssemblyLoadContext.GetLoadContext (typeof (Util).Assembly) ?? System.Runtime.Loader.AssemblyLoadContext.Default;
	}

}
