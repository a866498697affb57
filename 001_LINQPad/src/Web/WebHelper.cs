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

	static HttpClient _httpClient;

	/// <summary>The program's one HttpClient (shared, so that connections are pooled).</summary>
	public static HttpClient GetHttpClient () => LazyInitializer.EnsureInitialized (ref _httpClient, () => new HttpClient ());

	/// <summary>The next GetHttpClient makes a new client (after the proxy settings change).</summary>
	public static void ClearCachedHttpClient () => _httpClient = null;

	/// <summary>
	/// Downloads uri into filePath, reporting the percentage done to progress when the server gives the length.
	/// A download that fails or is canceled leaves no partial file.
	/// </summary>
	public static async Task DownloadToFileAsync (this HttpClient client, string uri, string filePath, CancellationToken cancelToken = default, IProgress<int> progress = null)
	{
		using var response = await client.GetAsync (uri, HttpCompletionOption.ResponseHeadersRead, cancelToken).ConfigureAwait (false);
		response.EnsureSuccessStatusCode ();
		var length = response.Content.Headers.ContentLength;
		try
		{
			using (var source = await response.Content.ReadAsStreamAsync (cancelToken).ConfigureAwait (false))
			using (var target = File.Create (filePath))
			{
				var buffer = new byte [81920];
				long done = 0;
				int read, lastPercent = -1;
				while ((read = await source.ReadAsync (buffer, cancelToken).ConfigureAwait (false)) > 0)
				{
					await target.WriteAsync (buffer.AsMemory (0, read), cancelToken).ConfigureAwait (false);
					done += read;
					if (progress != null && length > 0 && (int) (done * 100 / length.Value) is var percent && percent != lastPercent)
						progress.Report (lastPercent = percent);
				}
			}
		}
		catch
		{
			try { File.Delete (filePath); } catch { }
			throw;
		}
	}
}
