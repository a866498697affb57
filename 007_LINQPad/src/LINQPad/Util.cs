using System;
using System.Runtime.Loader;

namespace LINQPad
{
	public class Util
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

			/// <summary>What an interactive sign-in asks for: the authority (endpoint + tenant) and scope.</summary>
			public class InteractiveAuthenticationOptions
			{
				public readonly string Authority;
				public readonly string[] Scopes;
				public string UserID { get; set; }
				public Prompt Prompt { get; set; } = Prompt.NoPromptUnlessNecessary;
				public string PromptTitle { get; set; }
				public bool UseExternalBrowser { get; set; }
				public string ClientID { get; set; } = Interop.MsalUtil.DefaultClientID;

				public InteractiveAuthenticationOptions (string authority, params string[] scopes)
				{
					Authority = authority;
					Scopes = scopes;
				}
			}

			/// <summary>A token for the options' scopes: from MSAL's cache when it can, else by signing in.</summary>
			public static Task<IAuthenticationToken> AcquireTokenAsync (InteractiveAuthenticationOptions options, CancellationToken cancelToken = default) =>
				MSALBridge.GetAccessTokenAsync (options.Authority, options.Scopes, options.UserID, null, options.ClientID, options.Prompt,
					false, options.PromptTitle, null, options.UseExternalBrowser, cancelToken);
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

		/// <summary>
		/// An Azure cloud: where its users sign in and the host suffix and token scope of its SQL databases.
		/// </summary>
		public class AzureCloud
		{
			public readonly string Name;
			public readonly string AuthenticationEndpoint;
			public readonly string AzureSqlEndpoint;

			public string AzureSqlDefaultScope => "https://" + AzureSqlEndpoint.TrimStart ('.') + "/.default";

			AzureCloud (string name, string authenticationEndpoint, string azureSqlEndpoint)
			{
				Name = name;
				AuthenticationEndpoint = authenticationEndpoint;
				AzureSqlEndpoint = azureSqlEndpoint;
			}

			public static readonly AzureCloud PublicCloud = new ("Azure", "https://login.microsoftonline.com/", ".database.windows.net");
			public static readonly AzureCloud ChinaCloud = new ("Azure China", "https://login.chinacloudapi.cn/", ".database.chinacloudapi.cn");
			public static readonly AzureCloud USGovernmentCloud = new ("Azure US Government", "https://login.microsoftonline.us/", ".database.usgovcloudapi.net");

			public static readonly AzureCloud[] All = [PublicCloud, ChinaCloud, USGovernmentCloud];

			/// <summary>The cloud whose SQL host suffix the server (host name or URI, maybe with tcp: and ,port) ends with; null if none.</summary>
			public static AzureCloud FindBySqlHostOrUri (string hostOrUri)
			{
				if (string.IsNullOrWhiteSpace (hostOrUri)) return null;
				var host = hostOrUri.Trim ();
				if (Uri.TryCreate (host, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty (uri.Host) && uri.Scheme != "tcp") host = uri.Host;
				if (host.StartsWith ("tcp:", StringComparison.OrdinalIgnoreCase)) host = host.Substring (4);
				host = host.Split (',')[0].TrimEnd ('.');
				return All.FirstOrDefault (c => host.EndsWith (c.AzureSqlEndpoint, StringComparison.OrdinalIgnoreCase));
			}
		}

		/// <summary>The connection string of the query's connection (set by the host before a query runs).</summary>
		public static string CurrentCxString { get; set; }

		/// <summary>The typed data context of the running query, if any.</summary>
		public static object CurrentDataContext { get; set; }

		/// <summary>The password saved under name in the program's password store; if none, the host prompts for it (a query asks the program to; null if none is given).</summary>
		public static string GetPassword (string name) => PasswordManager.Instance.GetPassword (name) ?? AppHost.Instance?.PromptForPassword (name);

		/// <summary>Saves the password under name in the program's password store; null deletes it.</summary>
		public static void SetPassword (string name, string password) => PasswordManager.Instance.SetPassword (name, password);

		/// <summary>A value that is worked out only when it is first shown or read (e.g. a lazily loaded navigation property).</summary>
		public static OnDemandValue<T> OnDemand<T> (string description, Func<T> func) => new OnDemandValue<T> (description, func);

		public class OnDemandValue<T>
		{
			readonly Lazy<T> _value;
			public string Description { get; }
			public OnDemandValue (string description, Func<T> func)
			{
				Description = description;
				_value = new Lazy<T> (func);
			}
			public bool IsValueCreated => _value.IsValueCreated;
			public T Value => _value.Value;
			public override string ToString () => Description;
		}

		/// <summary>Text that dumps in grey italics, as a note rather than data.</summary>
		public static object Metatext (string text) => global::Hyperlinq.H.span (a => a.style ("color:gray;font-style:italic"), text);

		/// <summary>Wraps data so that it dumps highlighted.</summary>
		public static object Highlight (object data) => global::Hyperlinq.H.span (a => a.style ("background:#ffff40"), data);

		/// <summary>
		/// How a chart series (LINQPadChart) is drawn. ChartExtensions (017) parses each name, except Pie, as a
		/// SeriesChartType of the chart control, so the names match that enum's.
		/// </summary>
		public enum SeriesType { Column, StackedColumn, Bar, StackedBar, Line, Spline, StepLine, Area, SplineArea, StackedArea, Point, Pie }

		/// <summary>
		/// An object that wraps a value for display (a highlight, a dump container …); exports and
		/// spreadsheets take the value it wraps (see TabularDataSource.StripMeta).
		/// </summary>
		public interface IMetaObject
		{
			object GetContent ();
		}
		/// <summary>Lays the elements out in one row (with a space between them when withGaps).</summary>
		public static object HorizontalRun (bool withGaps, params object[] elements) =>
			global::Hyperlinq.H.span (a => a.style ("white-space:nowrap"), withGaps ? elements.SelectMany ((e, i) => i == 0 ? new[] { e } : new[] { " ", e }).ToArray () : elements);

		/// <summary>Opens (and with run, runs) one of the program's samples, by its path in the samples tree.</summary>
		public static void OpenSample (string path, bool run) => AppHost.Instance.OpenSample (path, run);

		/// <summary>The process of the program's window (this process until the host says otherwise).</summary>
		public static int HostProcessID { get; set; } = Environment.ProcessId;

		/// <summary>The program's main window handle, for parenting dialogs.</summary>
		public static IntPtr HostWindowHandle => LPUtil.HostWindowHandle;

		/// <summary>The web browser engine that shows web pages and HTML output.</summary>
		public static LINQPad.BrowserEngine BrowserEngine => LINQPad.BrowserEngine.Current;

		/// <summary>True when the program shows its dark theme (the system's choice when the user follows it).</summary>
		public static bool IsDarkThemeEnabled => LocalUserOptions.Instance.UseSystemTheme ? Program.IsSystemDarkThemeEnabled () : LocalUserOptions.Instance.UseDarkTheme;

		/// <summary>The value under a heading.</summary>
		public static object WithHeading (object value, string heading) =>
			new global::Hyperlinq.HElement ("div", null, new global::Hyperlinq.HElement ("h4", null, heading), value);

		/// <summary>Lays the elements out one below the other.</summary>
		public static object VerticalRun (params object[] elements) =>
			new global::Hyperlinq.HElement ("div", null, elements.Select (e => new global::Hyperlinq.HElement ("div", null, e)).ToArray ());

		/// <summary>HTML markup that shows as it is, not as text.</summary>
		public static object RawHtml (string html) => new global::Hyperlinq.HRaw (html);

		/// <summary>
		/// The objects as HTML: HTML nodes as their markup, anything else as its text. noHeader gives the fragment,
		/// otherwise a whole document. enableExpansions is for collapsible output, which this plain rendering has none of.
		/// </summary>
		public static string ToHtmlString (bool enableExpansions, bool noHeader, params object[] objectsToDump)
		{
			var body = string.Concat (objectsToDump.Select (o => "<div>" + global::Hyperlinq.HNode.ToHtml (o) + "</div>"));
			return noHeader ? body : "<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body>" + body + "</body></html>";
		}

		/// <summary>
		/// Runs a query file (a relative path is taken from the My Scripts folder) with the arguments, and gives its
		/// output in the format. The host runs it in a query process (only the program's window can).
		/// </summary>
		public static Task<string> Run (string path, QueryResultFormat format, params object[] args) =>
			(AppHost.Instance ?? throw new InvalidOperationException ("No program hosts the runtime.")).RunQueryAsync (Path.IsPathRooted (path) ? path : Path.Combine (QueryFolder.DefaultQueryFolder, path), format, args);
	}

}
