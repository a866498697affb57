using System.Net;
using System.Net.Http;

namespace LINQPad.Web;

/// <summary>
/// Puts the program's web proxy in force for NuGet's requests while it lives (NuGet's HTTP handlers use the
/// default proxy when NuGet's own settings name none); Dispose puts back the one before.
/// </summary>
public class PushNuGetWebProxy : IDisposable
{
	readonly IWebProxy _oldProxy = HttpClient.DefaultProxy;

	public PushNuGetWebProxy () => HttpClient.DefaultProxy = ProxyOptions.Instance.Proxy;

	public void Dispose () => HttpClient.DefaultProxy = _oldProxy;
}
