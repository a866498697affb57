using System.Diagnostics;

namespace LINQPad.Web;

/// <summary>
/// Web helpers shared by the program's parts.
/// </summary>
public static class WebHelper
{
	/// <summary>Opens the address in the user's default browser (through the shell).</summary>
	public static void LaunchBrowser (string uri)
	{
		if (string.IsNullOrWhiteSpace (uri)) throw new ArgumentException ("No address given.", nameof (uri));
		Process.Start (new ProcessStartInfo (uri) { UseShellExecute = true })?.Dispose ();
	}
}
