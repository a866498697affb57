using System.Net;
using System.Net.Http;

namespace LINQPad.Web;

/// <summary>The web proxy that the program's downloads go through (the system's, or HTTPS_PROXY/HTTP_PROXY).</summary>
internal class ProxyOptions
{
	public static ProxyOptions Instance { get; } = new ();

	public IWebProxy Proxy => HttpClient.DefaultProxy;

	public HttpClient GetNewHttpClient () => GetNewHttpClient (TimeSpan.FromSeconds (100));

	public HttpClient GetNewHttpClient (TimeSpan timeout) =>
		new (new HttpClientHandler { Proxy = Proxy, UseProxy = true, AutomaticDecompression = DecompressionMethods.All }) { Timeout = timeout };

	/// <summary>The proxy settings for a Node.js child process (HTTPS_PROXY / HTTP_PROXY / NO_PROXY as set for this process).</summary>
	public IEnumerable<(string key, string value)> GetNodeProxyEnv () =>
		new[] { "HTTPS_PROXY", "HTTP_PROXY", "NO_PROXY" }
			.Select (k => (k, Environment.GetEnvironmentVariable (k)))
			.Where (t => !string.IsNullOrEmpty (t.Item2));
}
