using System.Net;
using System.Net.Http;

namespace LINQPad.Web;

/// <summary>
/// The web proxy that the program's downloads go through: the one the user set (the options dialog's Web Proxy page,
/// kept in ProxyOptions.xml in the local data folder), else the system's (or HTTPS_PROXY/HTTP_PROXY).
/// </summary>
internal class ProxyOptions : SerializableOptions
{
	public static ProxyOptions Instance { get; } = Load<ProxyOptions> ();

	protected override string FilePath => Path.Combine (SpecialFolders.LocalUserDataLINQPad, "ProxyOptions.xml");

	/// <summary>The proxy at Address:Port (port 0 for the scheme's default) rather than the system's.</summary>
	public bool IsManual;
	public string Address;
	public int Port;
	/// <summary>Sign in to the proxy as this user (when set), or as the Windows user.</summary>
	public string Domain, Username, Password;
	public bool UseWindowsCredentials;
	/// <summary>Requests don't send "Expect: 100-continue".</summary>
	public bool DisableExpect100Continue;
	/// <summary>Interactive Azure and MSAL sign-in goes through the proxy too.</summary>
	public bool UseProxyWithMFA;

	public IWebProxy Proxy => IsManual && !string.IsNullOrWhiteSpace (Address)
		? new WebProxy (Port == 0 ? Address : Address + ":" + Port)
		{
			Credentials = !string.IsNullOrWhiteSpace (Username) ? new NetworkCredential (Username, Password, Domain)
				: UseWindowsCredentials ? CredentialCache.DefaultCredentials : null
		}
		: HttpClient.DefaultProxy;

	public HttpClient GetNewHttpClient () => GetNewHttpClient (TimeSpan.FromSeconds (100));

	public HttpClient GetNewHttpClient (TimeSpan timeout)
	{
		var client = new HttpClient (new HttpClientHandler { Proxy = Proxy, UseProxy = true, AutomaticDecompression = DecompressionMethods.All }) { Timeout = timeout };
		if (DisableExpect100Continue) client.DefaultRequestHeaders.ExpectContinue = false;
		return client;
	}

	/// <summary>The proxy settings for a Node.js child process (HTTPS_PROXY / HTTP_PROXY / NO_PROXY as set for this process).</summary>
	public IEnumerable<(string key, string value)> GetNodeProxyEnv () =>
		new[] { "HTTPS_PROXY", "HTTP_PROXY", "NO_PROXY" }
			.Select (k => (k, Environment.GetEnvironmentVariable (k)))
			.Where (t => !string.IsNullOrEmpty (t.Item2));
}
