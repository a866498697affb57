// Stands in for the maker's update and share services, which can't be reached here. It answers from the request and
// from the files in the folder it is given:
//   GET  /GetFile.aspx?NAME                          the folder's file NAME (e.g. LatestVersion9.txt, a version per line); 404 if there's none
//   POST /share/api/uploads?format=F&updatekey=K     stores the script (format binary, or deflatestream: deflated) as
//        shares/<hash>.linq with its key; answers 201 (200 if the same script was there) with the quoted share URI, and a
//        Location (the update URI, …/uploads/<hash>?updatekey=K) unless the script was there under another key
//   DELETE /share/api/uploads/<hash>?updatekey=K     deletes the script: 200, 403 for another key, 404 if it isn't there
//   GET  /share/<hash>                               the shared script
// Anything else gets 404; a malformed upload 400.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace UpdateShareServer;

public sealed class UpdateShareServer : IDisposable
{
	readonly HttpListener _listener = new();
	readonly string _folder;

	public string BaseAddress { get; }

	/// <summary>Writes a line for each request (e.g. to the console).</summary>
	public Action<string> Log { get; set; }

	public UpdateShareServer (int port, string folder)
	{
		_folder = Path.GetFullPath (folder);
		BaseAddress = $"http://127.0.0.1:{port}/";
		_listener.Prefixes.Add (BaseAddress);
		_listener.Start();
		_ = AcceptAsync();
	}

	async Task AcceptAsync ()
	{
		while (_listener.IsListening)
		{
			HttpListenerContext context;
			try { context = await _listener.GetContextAsync(); }
			catch (Exception) when (!_listener.IsListening) { return; }
			_ = Task.Run (() => Answer (context));
		}
	}

	void Answer (HttpListenerContext context)
	{
		var request = context.Request;
		var response = context.Response;
		try
		{
			var (status, body) = Handle (request, response);
			Log?.Invoke ($"{request.HttpMethod} {request.Url.PathAndQuery} -> {status}");
			response.StatusCode = status;
			var bytes = Encoding.UTF8.GetBytes (body ?? "");
			response.ContentType = "text/plain; charset=utf-8";
			response.OutputStream.Write (bytes);
		}
		catch (Exception ex)
		{
			response.StatusCode = 500;
			response.OutputStream.Write (Encoding.UTF8.GetBytes (ex.Message));
		}
		response.Close();
	}

	(int, string) Handle (HttpListenerRequest request, HttpListenerResponse response)
	{
		var path = request.Url.AbsolutePath.TrimEnd ('/');
		var query = request.QueryString;
		var shares = Path.Combine (_folder, "shares");

		if (request.HttpMethod == "GET" && path.Equals ("/GetFile.aspx", StringComparison.OrdinalIgnoreCase))
		{
			var name = request.Url.Query.TrimStart ('?');
			var file = Path.Combine (_folder, name);
			return name.Length > 0 && Path.GetFileName (name) == name && File.Exists (file) ? (200, File.ReadAllText (file)) : (404, "No file " + name);
		}

		if (request.HttpMethod == "POST" && path == "/share/api/uploads")
		{
			if (!long.TryParse (query["updatekey"], out var key)) return (400, "No update key.");
			using var data = new MemoryStream();
			Stream body = query["format"] switch
			{
				"binary" => request.InputStream,
				"deflatestream" => new DeflateStream (request.InputStream, CompressionMode.Decompress),
				_ => null,
			};
			if (body == null) return (400, "Unknown format " + query["format"]);
			try { body.CopyTo (data); }
			catch (InvalidDataException) { return (400, "The upload isn't a deflate stream."); }

			var hash = Convert.ToHexString (SHA256.HashData (data.ToArray()))[..16].ToLowerInvariant();
			var scriptFile = Path.Combine (shares, hash + ".linq");
			var keyFile = Path.Combine (shares, hash + ".key");
			bool there = File.Exists (scriptFile);
			if (!there)
			{
				Directory.CreateDirectory (shares);
				File.WriteAllBytes (scriptFile, data.ToArray());
				File.WriteAllText (keyFile, key.ToString());
			}
			if (!there || File.ReadAllText (keyFile) == key.ToString())
				response.Headers["Location"] = $"{BaseAddress}share/api/uploads/{hash}?updatekey={key}";
			return (there ? 200 : 201, $"\"{BaseAddress}share/{hash}\"");
		}

		if (request.HttpMethod == "DELETE" && path.StartsWith ("/share/api/uploads/"))
		{
			var hash = Path.GetFileName (path);
			var scriptFile = Path.Combine (shares, hash + ".linq");
			var keyFile = Path.Combine (shares, hash + ".key");
			if (!File.Exists (scriptFile)) return (404, "No upload " + hash);
			if (File.ReadAllText (keyFile) != query["updatekey"]) return (403, "The update key doesn't match.");
			File.Delete (scriptFile);
			File.Delete (keyFile);
			return (200, "Deleted " + hash);
		}

		if (request.HttpMethod == "GET" && path.StartsWith ("/share/"))
		{
			var file = Path.Combine (shares, Path.GetFileName (path) + ".linq");
			return File.Exists (file) ? (200, File.ReadAllText (file)) : (404, "No upload " + Path.GetFileName (path));
		}

		return (404, "Not found: " + request.HttpMethod + " " + path);
	}

	public void Dispose () => _listener.Close();
}
