using System.IO.Compression;
using System.Net;

namespace LINQPad.Web;

/// <summary>
/// The share service's client: uploads a script to a public URI, and deletes it again through the update URI that
/// the service returns. The service is the maker's and can't be reached here: its address is a setting
/// (LINQPAD_SHARE_SERVICE), which a try points at the stand-in (stubs/UpdateShareServer).
/// </summary>
public static class InstantShare
{
	public static string ServiceBase { get; set; } = Environment.GetEnvironmentVariable ("LINQPAD_SHARE_SERVICE") is { Length: > 0 } uri ? uri : "https://www.share-service.example/share/api/";

	/// <param name="ShareUri">Where the script is shared.</param>
	/// <param name="UpdateUri">The address that deletes it; null when the service gives none.</param>
	/// <param name="AlreadyThere">An identical script was there already.</param>
	public record UploadResult (string ShareUri, string UpdateUri, bool AlreadyThere);

	/// <summary>Uploads the script (its file text). A failure throws, with the service's reply in the message.</summary>
	public static async Task<UploadResult> UploadAsync (byte[] data, long updateKey, CancellationToken cancelToken)
	{
		// Only payloads over 500 bytes are deflated, and the format parameter tells the service
		// which encoding it gets.
		bool compress = data.Length > 500;
		if (compress) data = Compress (data);

		// The update key from the user options goes with every upload.
		var uri = ServiceBase + "uploads?format=" + (compress ? "deflatestream" : "binary") + "&updatekey=" + updateKey.ToString();

		using var response = await WebHelper.GetHttpClient().PostAsync (uri, new ByteArrayContent (data), cancelToken).CAF();
		await EnsureSuccessAsync (response).CAF();

		var shareUri = await response.Content.ReadAsStringAsync (cancelToken).CAF();
		// A quoted body is unwrapped, so "abc" becomes abc; an unquoted body is used as is.
		if (shareUri.StartsWith ("\"") && shareUri.EndsWith ("\"")) shareUri = shareUri.Substring (1, shareUri.Length - 2);

		var updateUri = response.Headers.Location?.ToString();
		// The Location header counts as an undo/delete address only if its query has an updatekey.
		if (!string.IsNullOrEmpty (updateUri) && !(new Uri (updateUri).Query).ToLowerInvariant().Contains ("updatekey=")) updateUri = null;

		// Status 200, as opposed to another success code, means an identical script was already there.
		return new UploadResult (shareUri, updateUri, response.StatusCode == HttpStatusCode.OK);
	}

	/// <summary>Deletes an upload through its update URI; a failure throws.</summary>
	public static async Task DeleteAsync (string updateUri)
	{
		using var response = await WebHelper.GetHttpClient().DeleteAsync (updateUri).WaitAsync (TimeSpan.FromSeconds (30)).CAF();
		await EnsureSuccessAsync (response).CAF();
	}

	static async Task EnsureSuccessAsync (HttpResponseMessage response)
	{
		if (response.IsSuccessStatusCode) return;
		string body = "";
		try { body = "\r\n" + await response.Content.ReadAsStringAsync().CAF(); } catch { }
		throw new HttpRequestException ($"Response status code does not indicate success: {(int) response.StatusCode} ({response.ReasonPhrase}).{body}", null, response.StatusCode);
	}

	static byte[] Compress (byte[] data)
	{
		var compressed = new MemoryStream();
		// The deflate stream must be disposed before ToArray so its final block is flushed.
		using (var deflate = new DeflateStream (compressed, CompressionMode.Compress))
			deflate.Write (data);
		return compressed.ToArray();
	}
}
