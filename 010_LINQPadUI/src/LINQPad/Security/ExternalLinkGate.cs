using LINQPad.Web;

namespace LINQPad.Security;

/// <summary>
/// Opens links that come from outside the program (a package's licence address …) in the browser: only web
/// addresses (http, https) pass, so a link can't start a file or program on this machine.
/// </summary>
static class ExternalLinkGate
{
	public static bool TryOpen (string uri)
	{
		if (!Uri.TryCreate (uri, UriKind.Absolute, out var u) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))
			return false;
		WebHelper.LaunchBrowser (u.AbsoluteUri);
		return true;
	}
}
