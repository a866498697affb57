namespace LINQPad;

/// <summary>
/// The web browser engine that shows web pages and HTML output: WebView2 (the default), or the old Internet
/// Explorer control when the user asks for it (LINQPAD_BROWSER_ENGINE=MSIE).
/// </summary>
public class BrowserEngine
{
	public static BrowserEngine Current { get; set; } = Select (Environment.GetEnvironmentVariable ("LINQPAD_BROWSER_ENGINE"));

	/// <summary>The engine for the program as it runs: the platform's own under XPF, else WebView2 unless "MSIE" is asked for.</summary>
	public static BrowserEngine Select (string requested) =>
		GlobalConstants.IsXPF ? new XpfBrowserEngine () :
		string.Equals (requested, "MSIE", StringComparison.OrdinalIgnoreCase) ? new BrowserEngine (true) : new WebView2BrowserEngine ();

	public bool IsMSIE { get; }

	public BrowserEngine (bool isMSIE) => IsMSIE = isMSIE;

	/// <summary>Extra command-line arguments for the WebView2 browser process; null for none.</summary>
	public virtual string GetWebView2BrowserArguments () => Environment.GetEnvironmentVariable ("LINQPAD_WEBVIEW2_ARGS");

	/// <summary>The folder of a fixed-version WebView2 runtime; null for the one installed on the machine.</summary>
	public virtual string GetWebView2ExecutableFolder () => Environment.GetEnvironmentVariable ("LINQPAD_WEBVIEW2_FOLDER");

	/// <summary>Where WebView2 keeps its user data (cache, cookies).</summary>
	public virtual string GetWebView2DataFolder () => Path.Combine (SpecialFolders.LocalUserDataLINQPad, "WebView2");
}

/// <summary>The Edge (Chromium) browser control, WebView2.</summary>
public class WebView2BrowserEngine () : BrowserEngine (false);

/// <summary>Under Avalonia XPF (macOS, Linux): the platform's own web view.</summary>
public class XpfBrowserEngine () : BrowserEngine (false);
