namespace LINQPad;

/// <summary>
/// The web browser engine that shows web pages and HTML output: WebView2 (the default), or the old Internet
/// Explorer control when the user asks for it (LINQPAD_BROWSER_ENGINE=MSIE).
/// </summary>
public class BrowserEngine
{
	public static BrowserEngine Current { get; set; } = new BrowserEngine (
		string.Equals (Environment.GetEnvironmentVariable ("LINQPAD_BROWSER_ENGINE"), "MSIE", StringComparison.OrdinalIgnoreCase));

	public bool IsMSIE { get; }

	public BrowserEngine (bool isMSIE) => IsMSIE = isMSIE;

	/// <summary>Extra command-line arguments for the WebView2 browser process; null for none.</summary>
	public virtual string GetWebView2BrowserArguments () => Environment.GetEnvironmentVariable ("LINQPAD_WEBVIEW2_ARGS");

	/// <summary>The folder of a fixed-version WebView2 runtime; null for the one installed on the machine.</summary>
	public virtual string GetWebView2ExecutableFolder () => Environment.GetEnvironmentVariable ("LINQPAD_WEBVIEW2_FOLDER");

	/// <summary>Where WebView2 keeps its user data (cache, cookies).</summary>
	public virtual string GetWebView2DataFolder () => Path.Combine (SpecialFolders.LocalUserDataLINQPad, "WebView2");
}
