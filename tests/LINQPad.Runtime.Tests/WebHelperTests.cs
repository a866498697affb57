using System.Net;
using System.Net.Sockets;
using LINQPad.Web;
using Xunit;

namespace LINQPad.Runtime.Tests;

/// <summary>The download behind the worker window's Download (017 WorkerWindow.Download), from a local server.</summary>
public class WebHelperTests
{
	[Fact]
	public async Task Download_writes_the_file_reports_progress_and_leaves_nothing_when_the_server_fails()
	{
		var probe = new TcpListener (IPAddress.Loopback, 0);
		probe.Start ();
		var port = ((IPEndPoint) probe.LocalEndpoint).Port;
		probe.Stop ();
		var body = Enumerable.Range (0, 300_000).Select (i => (byte) i).ToArray ();
		using var listener = new HttpListener ();
		listener.Prefixes.Add ($"http://127.0.0.1:{port}/");
		listener.Start ();
		var serve = Task.Run (async () =>
		{
			for (int i = 0; i < 2; i++)
			{
				var ctx = await listener.GetContextAsync ();
				if (ctx.Request.Url!.AbsolutePath == "/file")
				{
					ctx.Response.ContentLength64 = body.Length;
					await ctx.Response.OutputStream.WriteAsync (body);
				}
				else
					ctx.Response.StatusCode = 404;
				ctx.Response.Close ();
			}
		});

		var path = Path.Combine (Path.GetTempPath (), Guid.NewGuid () + ".bin");
		var reported = new List<int> ();
		var progress = new SyncProgress (reported.Add);
		await WebHelper.GetHttpClient ().DownloadToFileAsync ($"http://127.0.0.1:{port}/file", path, default, progress);
		Assert.Equal (body, File.ReadAllBytes (path));
		Assert.Equal (100, reported.Last ());
		Assert.Equal (reported.OrderBy (p => p), reported);
		File.Delete (path);

		await Assert.ThrowsAsync<HttpRequestException> (() => WebHelper.GetHttpClient ().DownloadToFileAsync ($"http://127.0.0.1:{port}/missing", path));
		Assert.False (File.Exists (path));
		await serve;
	}

	/// <summary>Reports on the caller's thread (Progress&lt;T&gt; posts to the thread pool).</summary>
	class SyncProgress (Action<int> report) : IProgress<int>
	{
		public void Report (int value) => report (value);
	}
}
