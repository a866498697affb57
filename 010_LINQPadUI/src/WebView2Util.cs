using Microsoft.Web.WebView2.Core;

namespace LINQPad.UI;

/// <summary>
/// The WebView2 (Edge) environment that the browsers share: where its runtime and data are (as BrowserEngine says),
/// environments whose browser process failed (not used again), and the last failure, for About and error reports.
/// </summary>
static class WebView2Util
{
	static readonly HashSet<CoreWebView2Environment> _badEnvironments = new();
	static Task<CoreWebView2Environment> _environment;
	static int _attempt;

	/// <summary>A fixed-version runtime's folder, or null for the runtime installed on the machine.</summary>
	public static string TargetVersionFolder => BrowserEngine.Current.GetWebView2ExecutableFolder();

	/// <summary>The user-data folder: one per DPI mode, since environments of different DPI modes can't share one.</summary>
	public static string GetDataFolder (int highDpiMode) => Path.Combine (BrowserEngine.Current.GetWebView2DataFolder(), "DPI" + highDpiMode);

	/// <summary>The version of the runtime that would be used, or null when none is installed.</summary>
	public static string BrowserVersion => UtilCore.Try (() => CoreWebView2Environment.GetAvailableBrowserVersionString (TargetVersionFolder));

	/// <summary>The last failure of a browser process (or of making an environment), or null.</summary>
	public static string FailureMessage { get; private set; }

	public static bool IsBadEnvironment (CoreWebView2Environment env)
	{
		lock (_badEnvironments) return _badEnvironments.Contains (env);
	}

	public static void RegisterBadEnvironment (CoreWebView2Environment env)
	{
		lock (_badEnvironments) _badEnvironments.Add (env);
	}

	/// <summary>
	/// The shared environment (made on first use, on the UI thread), or null when it can't be made. With newDataFolder,
	/// a new environment in a data folder of its own (after the shared one failed).
	/// </summary>
	public static async Task<CoreWebView2Environment> GetWeb2EnvironmentBSync (bool newDataFolder)
	{
		try
		{
			if (newDataFolder)
				return await CreateAsync (GetDataFolder ((int)System.Windows.Forms.Application.HighDpiMode) + "_" + Interlocked.Increment (ref _attempt));

			var task = _environment ??= CreateAsync (GetDataFolder ((int)System.Windows.Forms.Application.HighDpiMode));
			var env = await task;
			if (IsBadEnvironment (env)) return null;
			return env;
		}
		catch (Exception ex)
		{
			_environment = null;
			FailureMessage = ex.GetBaseException().Message;
			Log.Write (ex, "WebView2");
			return null;
		}
	}

	static Task<CoreWebView2Environment> CreateAsync (string dataFolder) =>
		CoreWebView2Environment.CreateAsync (TargetVersionFolder, dataFolder,
			new CoreWebView2EnvironmentOptions (BrowserEngine.Current.GetWebView2BrowserArguments()));

	/// <summary>A failure that ends the page: the browser or the page's renderer is gone.</summary>
	public static bool IsCritical (CoreWebView2ProcessFailedEventArgs args) =>
		args.ProcessFailedKind is CoreWebView2ProcessFailedKind.BrowserProcessExited or CoreWebView2ProcessFailedKind.RenderProcessExited;

	public static void LogFailure (CoreWebView2ProcessFailedEventArgs args, string context, Exception ex)
	{
		FailureMessage = $"{args.ProcessFailedKind} ({args.Reason}, exit code {args.ExitCode})" + (context == null ? "" : " " + context);
		Log.Write ("WebView2: " + FailureMessage + (ex == null ? "" : " " + ex));
	}

	/// <summary>The engine in use, for error reports.</summary>
	public static string GetStatusString() => BrowserEngine.Current switch
	{
		WebView2BrowserEngine => "WebView2 " + (BrowserVersion ?? "(not installed)") + (FailureMessage == null ? "" : "; last failure: " + FailureMessage),
		XpfBrowserEngine => "XPF",
		_ => "MSIE"
	};
}
