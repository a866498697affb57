using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;
using LINQPad.Drivers.SqlClient;

namespace LINQPad.Drivers
{
	static class Extensions
	{
		/// <summary>
		/// Order sets precedence: if several flags are set, universal authentication wins, then
		/// Active Directory, then SQL; none set gives None.
		/// </summary>
		internal static AzureSecurityKind AzureSecurity(this IDatabaseInfo db) =>
			db.UniversalAuthentication       ? AzureSecurityKind.Identity :
			db.ActiveDirectoryAuthentication ? AzureSecurityKind.ActiveDirectory :
			db.SqlSecurity                   ? AzureSecurityKind.Sql :
			                                   AzureSecurityKind.None;

		public static bool HasExitedSafe(this Process p)
		{
			// HasExited throws InvalidOperationException when no process is associated, which is
			// reported as exited.
			try
			{
				return p.HasExited;
			}
			catch (InvalidOperationException)
			{
				// Process hasn't started yet
				return true;
			}
		}

		internal static System.Exception WithoutWrappers(this System.Exception ex)
		{
			// Peels only AggregateException and TargetInvocationException layers; stops at the
			// first other type or when no inner exception remains.
			while (ex.InnerException is object && (ex is AggregateException || ex is TargetInvocationException))
				ex = ex.InnerException;

			return ex;
		}

		internal static SqlProps GetProps(this IConnectionInfo cxInfo) => new SqlProps(cxInfo);

		internal static string ToCSharpString(this string s)
		{
			// Backslashes must be escaped first, or the backslashes added for quotes and line
			// breaks would be doubled. Example: a"b becomes "a\"b" with quotes.
			return '"' + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") + '"';
		}

		/// <summary>Returns the given string prefixed by a string, unless it's null or empty.</summary>
		public static string Prefix(this string s, string prefix)
		{
			return string.IsNullOrEmpty(s) ? "" : prefix + s;
		}

		/// <summary>Returns the given string suffixed by a string, unless it's null or empty.</summary>
		public static string Suffix(this string s, string suffix)
		{
			return string.IsNullOrEmpty(s) ? "" : s + suffix;
		}

		public static string SmartJoin(this string separator, params object[] toJoin)
		{
			// Items that are null or whose ToString is empty are dropped, so no doubled
			// separators. Example: ", ".SmartJoin("a", null, "", "b") gives "a, b".
			return string.Join(separator, toJoin.Where(x => !string.IsNullOrEmpty(x?.ToString())));
		}

		/// <summary>Guarantee calling a function at the end of an enumerable, even if an exception occurs enumerating it.</summary>
		public static IEnumerable<T> Finally<T>(this IEnumerable<T> input, Action onFinally)
		{
			try
			{
				// Runs lazily: onFinally fires when enumeration ends, throws or the enumerator is
				// disposed, never if enumeration never starts.
				foreach (var item in input)
					yield return item;
			}
			finally
			{
				onFinally();
			}
		}

		/// <summary>Coalesce a sequence of items.</summary>
		public static IEnumerable<T> Coalesce<T>(IEnumerable<T> items)
			where T : class
		{
			foreach (var item in items)
				if (item != null)
					yield return item;
		}

		/// <summary>Coalesce a couple of items.</summary>
		public static T[] Coalesce<T>(this T item, params T[] items)
			where T : class
		{
			// The cast picks the private IEnumerable overload so the params array is not itself
			// treated as a single item.
			return item.Coalesce((IEnumerable<T>)items).ToArray();
		}

		/// <summary>Coalesce a couple of items and a enumerable source.</summary>
		static IEnumerable<T> Coalesce<T>(this T item, IEnumerable<T> items)
			where T : class
		{
			if (item != null)
				yield return item;

			foreach (var x in items)
				if (x != null)
					yield return x;
		}

		#region Cancellation

		/// <summary>Sets the task result to the given cancellationToken, even if the task operation itself cannot be canceled.
		/// This is most useful in retrofitting cancellation onto operations that otherwise cannot be canceled.</summary>
		public static Task WithCancellation(this Task task, CancellationToken cancelToken, bool allowCompletedTask = false)
		{
			return WithCancellation(task.ToTaskOfT<object>(), cancelToken, allowCompletedTask);
		}

		/// <summary>Sets the task result to the given cancellationToken, even if the task operation itself cannot be canceled.
		/// This is most useful in retrofitting cancellation onto operations that otherwise cannot be canceled.</summary>
		public static Task<TResult> WithCancellation<TResult>(this Task<TResult> task, CancellationToken cancelToken, bool allowCompletedTask = false)
		{
			var tcs = new TaskCompletionSource<TResult>();

			var reg = cancelToken.Register(() =>
			{
				// With allowCompletedTask, cancellation arriving after the task has finished is
				// ignored so its result still flows through.
				if (!allowCompletedTask || !task.IsCompleted)
					tcs.TrySetCanceled(cancelToken);
			});

			task.ContinueWith(ant =>
			{
				// Releases the token registration once the task ends so the callback cannot
				// outlive it.
				reg.Dispose();

				// Try* calls are needed because cancellation may already have completed tcs first.
				if (ant.IsCanceled)
					tcs.TrySetCanceled();
				else if (ant.IsFaulted)
					tcs.TrySetException(ant.Exception.InnerException);
				else
					tcs.TrySetResult(ant.Result);
			});

			return tcs.Task;
		}

		/// <summary>Throw an exception if the token is canceled for each item enumerated</summary>
		public static IEnumerable<T> WithCancellation<T>(this IEnumerable<T> input, CancellationToken cancelToken)
		{
			foreach (var x in input)
			{
				// The check runs before each item is yielded, so cancellation is seen even before
				// the first item.
				cancelToken.ThrowIfCancellationRequested();
				yield return x;
			}
		}

		/// <summary>Changes Task to Task&lt;T&gt;, preserving cancellation and exceptions</summary>
		public static Task<T> ToTaskOfT<T>(this Task t)
		{
			if (t is Task<T> tc)
				return tc;

			var tcs = new TaskCompletionSource<T>();

			t.ContinueWith(ant =>
			{
				if (ant.IsCanceled)
					tcs.SetCanceled();
				else if (ant.IsFaulted)
					tcs.SetException(ant.Exception.InnerException);
				else
					tcs.SetResult(default);
			});

			return tcs.Task;
		}

		#endregion
	}
}
