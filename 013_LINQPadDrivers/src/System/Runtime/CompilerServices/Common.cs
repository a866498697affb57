/*
 * Opens SQL Server connections for the drivers and wraps each open in retries. A stale cached
 * Azure token forces an interactive sign-in. Early login failures under SQL security are retried
 * after a pause. Password-expiry errors prompt for a new password under a shared lock.
 * GetConnection creates the raw connection, attaches an MSAL token where one applies, and records
 * the connection and whether its token arrived quickly in static fields that the two-argument Open
 * reads later. Small helpers cover type-name formatting, null-skipping sequences, exception
 * unwrapping and cancellable tasks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

using LINQPad.Extensibility.DataContext;
using LINQPad.Internal;
using LINQPad.Interop;

namespace System.Runtime.CompilerServices { class IsExternalInit {} }

namespace LINQPad.Drivers
{
	using static LINQPad.Util;
	using DbSchema = LINQPad.Extensibility.DataContext.DbSchema;

	class DbTypeMap
	{
		readonly Dictionary<string, DbSchema.DbTypeInfo> ByName;


		/// <summary>
		/// Null elements are skipped. Two names that differ only in case count as duplicates, and
		/// ToDictionary then throws ArgumentException.
		/// </summary>
		public DbTypeMap (DbSchema.DbTypeInfo[] elements) {
			ByName =
				(from e in elements where e != null select e)
				.ToDictionary(e => e.Name, e => e, StringComparer.OrdinalIgnoreCase);
		}


		public virtual DbSchema.DbTypeInfo GetDbTypeInfo(string dbTypeName, IConnectionInfo cxInfo) =>
ByName.TryGetValue(dbTypeName, out var x) ? x : null;
	}

	static class Extensions
	{
		/// <summary>
		/// The order of the checks sets precedence: when several flags are set, Universal beats
		/// ActiveDirectory, which beats SQL.
		/// </summary>
		internal static AzureSecurityKind AzureSecurity(this IDatabaseInfo db) =>
			db.UniversalAuthentication    ? AzureSecurityKind.Universal :
			db.ActiveDirectoryAuthentication ? AzureSecurityKind.ActiveDirectory :
			db.SqlSecurity                ? AzureSecurityKind.SQL :
			AzureSecurityKind.None;

		/// <summary>
		/// Layers are peeled only while an inner exception exists, so
		/// Aggregate(TargetInvocation(X)) yields X. An AggregateException holding several
		/// exceptions keeps only its first.
		/// </summary>
		internal static Exception WithoutWrappers(this Exception ex) {
			while (ex.InnerException != null && (ex is AggregateException || ex is TargetInvocationException))
				ex = ex.InnerException;
			return ex;
		}

		internal static SqlServerProps GetProps (this IConnectionInfo cxInfo) => new SqlServerProps(cxInfo);
		/// <summary>
		/// Backslashes are escaped first so the backslashes added by later replacements are not
		/// doubled; a"b becomes "a\"b". Other control characters such as tabs pass through
		/// unchanged.
		/// </summary>
		internal static string ToCSharpString (this string s) =>
			"\"" + s.Replace(@"\", @"\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\"";

		/// <summary>
		/// A null or empty s yields "" rather than a bare prefix.
		/// </summary>
		public static string Prefix (this string s, string prefix) => string.IsNullOrEmpty(s) ? "" : prefix + s;
		public static string Suffix (this string s, string suffix) => string.IsNullOrEmpty(s) ? "" : s + suffix;

		/// <summary>True for null or "".</summary>
		public static bool IsEmpty (this string s) => string.IsNullOrEmpty(s);
		
		/// <summary>
		/// Nulls and values whose ToString is empty are dropped, so ", ".SmartJoin("a", null, "",
		/// 3) gives "a, 3".
		/// </summary>
		public static string SmartJoin (this string separator, params object[] toJoin) => 
			string.Join(separator, toJoin.Where(x => !string.IsNullOrEmpty(x?.ToString())));
		
		/// <summary>
		/// onFinally runs when enumeration ends, throws or is disposed early, but never if the
		/// sequence is not enumerated.
		/// </summary>
		public static IEnumerable<T> Finally<T> (this IEnumerable<T> input, Action onFinally)
		{
			try { foreach (var element in input) yield return element; }
			finally { onFinally(); }
		}

		public static IEnumerable<T> Coalesce<T>(IEnumerable<T> items) where T : class
		{
			foreach (var x in items) if (x != null) yield return x;
		}

		/// <summary>
		/// The lead item comes first, then items, with nulls removed: x.Coalesce(null, y) with x
		/// null gives [y].
		/// </summary>
		public static T[] Coalesce<T>(this T item, params T[] items) where T : class
			=> Coalesce(item, (IEnumerable<T>)items).ToArray();

		static IEnumerable<T> Coalesce<T>(this T item, IEnumerable<T> items) where T : class
		{
			if (item != null) yield return item;
			foreach (var x in items) if (x != null) yield return x;
		}
		
		/// <summary>
		/// Both failures to query the process are treated as exited.
		/// </summary>
		public static bool HasExitedSafe (this Process p)
		{
			try
			{
				return p.HasExited;
			}
			catch (InvalidOperationException) { return true; }
			catch (Win32Exception) { return true; }
		}

		#region Task and enumerable helpers

		/// <summary>
		/// Converting to Task&lt;object&gt; lets the generic overload serve non-generic tasks.
		/// </summary>
		public static Task WithCancellation (this Task task, CancellationToken cancelToken, bool allowCompletedTask = false)
			=> task.ToTaskOfT<object>().WithCancellation(cancelToken, allowCompletedTask);
		
		/// <summary>
		/// The returned task is cancelled as soon as the token fires, while the underlying task
		/// keeps running. With allowCompletedTask, a task already finished at that moment keeps its
		/// own outcome. A token that is already cancelled fires the callback immediately.
		/// </summary>
		public static Task<TResult> WithCancellation<TResult> (this Task<TResult> task, CancellationToken cancelToken, bool allowCompletedTask = false)
		{
			var tcs = TaskCompleter.Create<TResult>();
			var reg = cancelToken.Register(() => {
				if (!allowCompletedTask || !task.IsCompleted)
					tcs.TrySetCanceled(cancelToken);
			});

			// The registration is disposed once the task finishes, and the TrySet calls let
			// whichever completion comes first win.
			task.ContinueWith(ant =>
			{
				reg.Dispose();
				tcs.TrySetFromTask(ant); // okay even if already cancelled
			});

			return tcs.Task;
		}

		public static IEnumerable<T> WithCancellation<T> (this IEnumerable<T> input, CancellationToken cancelToken)
		{
			foreach (var item in input)
			{
				// Cancellation is noticed only when the next item is pulled, never while the
				// consumer holds an item.
				cancelToken.ThrowIfCancellationRequested();
				yield return item;
			}
		}
		
		/// <summary>
		/// A plain Task completes with default(T). Faults pass on every inner exception, so the
		/// result is not wrapped in a second AggregateException.
		/// </summary>
		public static Task<T> ToTaskOfT<T> (this Task t)
		{
			if (t is Task<T> t2) return t2;
			var tcs = TaskCompleter.Create<T>();
			t.ContinueWith(ant => {
				if (ant.IsCanceled) tcs.SetCanceled();
				else if (ant.IsFaulted) tcs.SetException(ant.Exception.InnerExceptions);
				else tcs.SetResult(default);
			});
			return tcs.Task;
		}
		
		#endregion
	}

	static class TypeUtil
	{
		/// <summary>
		/// int? collapses to int, which is primitive and counts as numeric. char and bool are
		/// excluded, and decimal is not primitive, so it needs its own check. Other primitives such
		/// as IntPtr also count as numeric.
		/// </summary>
		public static bool IsNumeric (this Type t)
		{
			if (t == null) return false;

			t = t.CollapseNullable();
			if (t == typeof(decimal)) return true; // decimal is special
			if (!t.IsPrimitive) return false; // numeric types are primitive
			return t != typeof(char) && t != typeof(bool); // char and bool are primitive, so we exclude these
		}

		public static Type CollapseNullable(this Type t)
			=> t == null ? null : t.IsNullable() ? t.GetGenericArguments()[0] : t;

		public static bool IsNullable(this Type t)
			=> t == null ? false : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>);

		/// <summary>
		/// A type with a namespace is never anonymous. A non-generic type matches only that exact
		/// name.
		/// </summary>
		public static bool IsAnonymous(this Type type) {
			if (!string.IsNullOrEmpty(type.Namespace)) return false;

			if (type.Name == "<>f__AnonymousType0") return true; // C#
			if (!type.IsGenericType) return false;
			return IsAnonymous(type.Name);
		}
		
		/// <summary>
		/// The C# pattern is a name starting "&lt;&gt;" with "An" at index 5 or containing "anon"
		/// in any case; the VB pattern is a name starting "VB$An".
		/// </summary>
		public static bool IsAnonymous (string typeName)
		{
			return typeName.Length > 6 &&
					( typeName[0] == '<' && typeName[1] == '>' && ((typeName[5] == 'A' && typeName[6] == 'n') || typeName.IndexOf("anon", StringComparison.OrdinalIgnoreCase) > -1) // C#
					|| (typeName[0] == 'V' && typeName[1] == 'B' && typeName[2] == '$' && typeName[3] == 'A' && typeName[4] == 'n')); // VB
		}

		/// <summary>
		/// Common types map to keywords; everything else gets a global::-qualified FullName.
		/// </summary>
		internal static string ToSimpleCSharpTypeName (Type t)
			=> t == typeof (string) ? "string"
			: t == typeof (int) ? "int"
			: t == typeof (uint) ? "uint"
			: t == typeof (long) ? "long"
			: t == typeof (ulong) ? "ulong"
			: t == typeof (byte) ? "byte"
			: t == typeof (bool) ? "bool"
			: t == typeof (double) ? "double"
			: t == typeof (decimal) ? "decimal"
			: t == typeof (char) ? "char"
			: "global::" + t.FullName;
			
		/// <summary>
		/// Recursion over generic arguments turns Dictionary&lt;string,int?&gt; into
		/// "global::System.Collections.Generic.Dictionary&lt;string, int?&gt;". Nullable&lt;T&gt;
		/// becomes T?, and the `arity suffix is cut from the definition name.
		/// </summary>
		internal static string ToCSharpTypeName (this Type t) =>
			t == null ? "" :
			t.IsGenericType && t.GetGenericTypeDefinition() is var generic ?
			generic == typeof(Nullable<>) ? t.GetGenericArguments()[0].ToCSharpTypeName() + "?" :
			"global::" + generic.FullName.Substring(0, generic.FullName.IndexOf('`')) + $"<{string.Join(", ", t.GetGenericArguments().Select(a => a.ToCSharpTypeName()))}>" :
			ToSimpleCSharpTypeName(t);

		// LINQPad, as of now, has no way of executing async methods, so we need to grit our teeth and sync-ify them ...
		public static T GetResult<T>(this Task<T> t)
		{
			// This will wait until completion even if task cancelled.

			if (!t.IsCompleted)
			{
				// The continuation runs on success, fault or cancel, so the wait always ends once
				// the task does.
				var m = new ManualResetEventSlim();
				t.ContinueWith(_ => m.Set());
				m.Wait();
			}

			if (t.IsCanceled) throw new TaskCanceledException();
			// A single inner exception is rethrown with its original stack; several are rethrown
			// as the AggregateException.
			if (t.Exception != null)
				ThrowWithOriginalStackTrace(t.Exception.InnerExceptions.Count > 1 ? t.Exception : t.Exception.InnerException);

			return t.Result;
		}

		/// <summary>
		/// ExceptionDispatchInfo keeps the original stack trace instead of restarting it here.
		/// </summary>
		public static void ThrowWithOriginalStackTrace (this Exception ex) => ExceptionDispatchInfo.Throw(ex);
	}

	static class Log
	{
		public static bool DevMachine => LINQPad.Internal.Diagnostics.IsDev;
		public static void Write (Exception ex, string message) => LINQPad.Log.Write(ex, message);
	}

	public static class SqlCxHelper
	{
		/// <summary>
		/// These three fields are static, so all callers share one last connection. Only
		/// non-startup GetConnection writes them.
		/// </summary>
		static DbConnection _lastSqlCx;
		static IConnectionInfo _lastSqlCxInfo;
		static bool _lastSqlCxUsedCachedToken;
		static readonly object _lastSqlCxLocker = new object();

		/// <summary>
		/// Serialises password-change prompts across threads.
		/// </summary>
		static object _passwordChangeLocker = new object();

		/// <summary>
		/// With no services or connection, this only forces a sign-in; there is no connection to
		/// attach the token to.
		/// </summary>
		public static void Reauthenticate (IConnectionInfo cxInfo) {
			PopulateAccessToken(null, null, cxInfo, forceLogin: true, isOnStartup: false);
		}

		public static DbConnection GetConnection (ISqlServices sqlServices, IConnectionInfo cxInfo, bool isOnStartup = false, bool open = false)
		{
			DbConnection result;
			try
			{
				result = sqlServices.CreateRawConnection(cxInfo);
			}
			catch (ArgumentException ex)
			{
				// Connection-string parse errors become a message shown to the user.
				throw new DisplayToUserException("Invalid connection string - " + ex.Message, ex);
			}

			if (!cxInfo.DatabaseInfo.IsSqlCE)
			{
				var sw = Stopwatch.StartNew();

				var wasUsedCachedToken = PopulateAccessToken(sqlServices, result, cxInfo, forceLogin: false, isOnStartup);
				// Startup connections are not recorded, so the forced re-login path in Open never
				// applies to them.
				if (!isOnStartup)
					lock (_lastSqlCxLocker)
					{
						_lastSqlCx = result;
						_lastSqlCxInfo = cxInfo;
						_lastSqlCxUsedCachedToken = wasUsedCachedToken;
					}

				sw.Stop();
			}

			if (open)
				Open(sqlServices, result, cxInfo, isOnStartup);
			return result;
		}

		/// <summary>
		/// Takes the full retry path only when cx is the recorded connection and its token came
		/// quickly. Any other connection gets a plain open.
		/// </summary>
		public static void Open(ISqlServices sqlServices, DbConnection cx)
		{
			IConnectionInfo lastCxInfo;
			bool useFullOpen;
			lock (_lastSqlCxLocker)
			{
				lastCxInfo = _lastSqlCxInfo;
				useFullOpen = _lastSqlCx == cx && _lastSqlCxUsedCachedToken;
			}
			if (useFullOpen)
				Open(sqlServices, cx, lastCxInfo);
			else
				OpenCore(cx);
		}

		public static void Open(ISqlServices sqlServices, DbConnection cx, IConnectionInfo cxInfo, bool isOnStartup = false)
		{
			// Automated runs and SqlCE skip every retry and prompt.
			if (DataContextDriver.IsAutomated || cxInfo.DatabaseInfo.IsSqlCE)
			{
				OpenCore(cx);
				return;
			}

			// This snapshot lets a later check see whether another thread changed the password
			// meanwhile.
			var originalPassword = cxInfo.DatabaseInfo.Password;
			var attempts = 0;
			while (true)
			{
				var sw = Stopwatch.StartNew();
				try
				{
					OpenCore(cx);
					break;
				}
				// Using C# 6 exception filters to wrap exception handlers, for simplicity
				catch (Exception ex) when (!isOnStartup && cxInfo.DatabaseInfo.IsAzure 
				&& cxInfo.DatabaseInfo.UniversalAuthentication && cx == _lastSqlCx && _lastSqlCxUsedCachedToken
				&& cxInfo.DatabaseInfo.UniversalAuthentication && sqlServices.IsAuthenticationError(ex))
				{
					// Stop relying on the cached token and force a reprompt.
					_lastSqlCxUsedCachedToken = false;
					// A fresh token is attached and one more open is tried; if that fails, the
					// exception propagates.
					PopulateAccessToken(sqlServices, cx, cxInfo, forceLogin: true, isOnStartup: false);
					OpenCore(cx);
					break;
				}
				catch (Exception ex) when (  // Azure SQL sometimes times out in an intitial log in phase
					cxInfo.DatabaseInfo.SqlSecurity && sw.ElapsedMilliseconds < 10 * 1000 
					&& sqlServices.IsPotentialPasswordExpiryError(ex) 
					&& DataContextDriver.AllowPasswordExpiryPrompts 
					&& attempts++ < 3)
				{
					// The filter allows three retries: attempts 0, 1 and 2 pass. Each waits 5 s
					// and applies only if the failure came within 10 s. A fourth failure falls to
					// the next handler.
					Thread.Sleep(5 * 1000);
				}
				catch (Exception ex) when (sqlServices.IsPasswordExpiryError(ex) && DataContextDriver.AllowPasswordExpiryPrompts)
				{
					// If two threads battled for the same password and they both failed, they will get
					//  nested exceptions (the second exception being triggered by the first).
					// The Monitor.TryEnter would lock each other out and cause the second exception to leak,
					//  hence using lock instead.

					lock (_passwordChangeLocker)
					{
						// Repeat the check because we were in a(nother) penalty box
						if (originalPassword != cxInfo.DatabaseInfo.Password)
						{
							// Another thread/connection must have successfully changed the password.
							// To avoid modifying this connection's connection string (which might be exposed via ConnectionInfo), we open
							//  a clone connection for the sole purpose of obtaining the cloned connection string.
							using (var cx2 = GetConnection(sqlServices, cxInfo))
								cx.ConnectionString = cx2.ConnectionString;
							// Another thread's new password is now in cx, so the loop retries the
							// open.
							continue;
						}
						else
						{
							// If the user cancels or the server rejects the new password, the
							// original expiry error is rethrown.
							if (!ChangeSqlPasswordCore(sqlServices, cxInfo)) throw;

							// A fresh connection built from the updated cxInfo supplies a
							// connection string carrying the new password.
							var cx2 = GetConnection(sqlServices, cxInfo);
							try {
								cx.ConnectionString = cx2.ConnectionString;
								OpenCore(cx);
							}
							finally { cx2?.Dispose(); }
						}
					}
					break;
				}
			}
		}

		/// <summary>
		/// Every open failure is tagged as a user error. One specific native error code is replaced
		/// with a certificate hint. The isolation level is set only after a successful open.
		/// </summary>
		static void OpenCore(DbConnection cx)
		{
			try
			{
				cx.Open();
			}
			catch (Exception ex)
			{
				// The exception is typically a SqlException with an inner Win32Exception, NativeErrorCode = (int) 0x80090325
				ex.Data["IsUserError"] = true;
				if (ex.GetType().Name == "SqlException" && ex.InnerException is Win32Exception innerWin32ex && innerWin32ex.NativeErrorCode == -2146893019)
				{
					var messageEx = new Exception("The certificate chain is untrusted. To connect, tick the 'Trust Server Certificate' checkbox in the connection dialog.", ex);
					messageEx.Data["IsUserError"] = true;
					throw messageEx;
				}
				throw;
			}
			DataContextDriver.SetTransactionIsolationLevel(cx);
		}

		static bool ChangeSqlPasswordCore(ISqlServices sqlServices, IConnectionInfo cxInfo)
		{
			// A null reply means the prompt was cancelled.
			var newPassword = DataContextDriver.PromptForNewPassword(cxInfo.DatabaseInfo.Server, cxInfo.DatabaseInfo.UserName);
			if (newPassword == null) return false;

			try
			{
				// The change authenticates with the current, expired credentials.
				sqlServices.ChangePassword(cxInfo.DatabaseInfo.GetCxString(), newPassword);
			}
			catch (Exception ex)
			{
				DataContextDriver.ShowMessageBox(ex.Message);
				return false; // because the new password was rejected by SQL Server
			}

			// The new password is stored and saved only after the server accepts it.
			cxInfo.DatabaseInfo.Password = newPassword;
			DataContextDriver.SaveNewPassword(cxInfo);
			return true;
		}
			
		/// <summary>
		/// Returns the path of the cached token file for this connection, or null when MSAL does
		/// not apply or no file exists.
		/// </summary>
		public static string? GetAccessTokenPath (IConnectionInfo cxInfo) {
			var call = MsalCallDetails.Create(cxInfo);
			if (call == null) return null;
			var path = Path.Combine(MsalUtil.MsalCacheFolder, MsalUtil.GetKeyForAuthorityAndClient(call.Cloud.AuthenticationEndpoint + call.Domain, MsalUtil.DefaultClientID, true));
			return File.Exists(path) ? path : null;
		}

		record MsalCallDetails (AzureCloud Cloud, string Domain, string LoginName) {
			/// <summary>
			/// Returns null unless the database is Azure with Universal authentication.
			/// </summary>
			public static MsalCallDetails? Create (IConnectionInfo cxInfo) {
				var db = cxInfo.DatabaseInfo;
				if (!db.IsAzure || db.AzureSecurity() == AzureSecurityKind.SQL || !db.UniversalAuthentication)
					return null;

				var tenant = db.TenantID ?? "";
				if (tenant.StartsWith("!")) tenant = tenant.Substring(1);

				var server = (db.Server ?? "").Trim();
				// Hosts that match no known cloud fall back to the public cloud.
				var cloud = AzureCloud.FindBySqlHostOrUri(server) ?? AzureCloud.PublicCloud;

				var username = (db.UserName ?? "").Trim();
				var at = username.IndexOf('@');

				var domain = !string.IsNullOrWhiteSpace(tenant) ? tenant.Trim() : (at > -1 ? username.Substring(at + 1) : username);
				if (at == -1) username = null;
				return new MsalCallDetails (cloud, domain, username);
			}
		}

		/// <summary>
		/// Returns true only when a token was attached and the sign-in UI took under 3000 ms, which
		/// Open treats as a cached token.
		/// </summary>
		static bool PopulateAccessToken(ISqlServices sqlServices, DbConnection cx, IConnectionInfo cxInfo, bool forceLogin, bool isOnStartup)
		{
			var db = cxInfo.DatabaseInfo;
			if (!shouldUseMsal()) return false;

			IAuthenticationToken token;
			var call = MsalCallDetails.Create(cxInfo);
			
			if (call != null) {
				var (cloud, domain, username) = call;
				var props = new SqlServerProps (cxInfo);

				// On startup no prompt is shown. Instead, an error flagged for display signals
				// that user interaction is needed.
				if (isOnStartup) {
					// Hack: since we don't know what kind of cx it is, we need to somehow signal to DataContextDriverEx that 
					//  we're on the startup thread (and there isn't enough info in the options passed in).
					var error = new Exception("user_interaction_required");
					error.Data["DisplayToUser"] = true;
					throw error;
				}

				var opts = new Util.MSAL.InteractiveAuthenticationOptions (cloud.AuthenticationEndpoint + domain, cloud.AzureSqlDefaultScope) {
					UserID = username,
					Prompt = forceLogin ? Util.MSAL.Prompt.ForceLogin : Util.MSAL.Prompt.NoPromptUnlessNecessary,
					PromptTitle = "Authentication for " + cxInfo,
					UseExternalBrowser = cxInfo.DatabaseInfo.AuthenticateWithExternalBrowser,
				};
				token = Util.MSAL.AcquireTokenAsync(opts).GetResult();
			}
			else {
				// Reached when MSAL applies but no call details exist, for example Active
				// Directory authentication on the legacy client.
				throw new DisplayToUserException("Active Directory authentication is no longer supported with System.Data.SqlClient. To enable Active Directory authentication, edit the connection details and uncheck 'Use Legacy System.Data.SqlClient'.");
			}

			if (!string.IsNullOrEmpty(token.AccessToken) && cx != null && sqlServices != null)
			{
				sqlServices.PopulateAccessToken(cx, token.AccessToken);
				return token.UILatency.TotalMilliseconds < 3000;
			}
			return false;

			// Universal authentication always uses MSAL and SQL security never does. The other
			// kinds use it only off Unix and without Microsoft.Data.SqlClient, which leads to the
			// legacy-client error above.
			bool shouldUseMsal () {
				if (!db.IsAzure) return false;
				return db.AzureSecurity() switch {
						AzureSecurityKind.SQL => false,
						AzureSecurityKind.Universal => true,
						_ => !(GlobalConstants.IsUnix || ((Repository)cxInfo).UseMicrosoftDataSqlClient)
					};
			}
		}
	}
}
