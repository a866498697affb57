using System.Net;
using System.Net.Sockets;
using System.Runtime.Loader;
using System.Text;
using LINQPad.Web;
using Xunit;

namespace LINQPad.Runtime.Tests;

/// <summary>
/// The update check and the share service's client against the stand-in (stubs/UpdateShareServer) on 127.0.0.1. The
/// share update key is kept in the settings folder, which other tests of this collection move.
/// </summary>
[Collection ("SpecialFolders")]
public class UpdateAndShareTests : IDisposable
{
	readonly string _folder = Path.Combine (Path.GetTempPath(), "lp-service-tests", Guid.NewGuid().ToString ("N"));
	readonly UpdateShareServer.UpdateShareServer _server;

	public UpdateAndShareTests ()
	{
		Directory.CreateDirectory (_folder);
		var listener = new TcpListener (IPAddress.Loopback, 0);
		listener.Start();
		var port = ((IPEndPoint) listener.LocalEndpoint).Port;
		listener.Stop();
		_server = new (port, _folder);
		UpdateManager.ServiceUri = _server.BaseAddress;
		InstantShare.ServiceBase = _server.BaseAddress + "share/api/";
	}

	public void Dispose ()
	{
		_server.Dispose();
		try { Directory.Delete (_folder, true); } catch { }
	}

	[Fact]
	public async Task The_update_check_reads_each_kinds_latest_version ()
	{
		File.WriteAllText (Path.Combine (_folder, $"LatestVersion{AppVersion.MajorVersion}.txt"), "9.1.4\n");
		File.WriteAllText (Path.Combine (_folder, $"LatestVersion{AppVersion.MajorVersion}.beta.txt"), "9.2.1\nnotes\n");

		Assert.Equal (new Version (9, 1, 4), await UpdateManager.QueryLatestVersionAsync (false, null, UpdateManager.VersionKind.Release));
		Assert.Equal (new Version (9, 2, 1), await UpdateManager.QueryLatestVersionAsync (false, null, UpdateManager.VersionKind.Beta));
		// The service has no optional update: no version (the dialog reports that it couldn't ask), or the error.
		Assert.Null (await UpdateManager.QueryLatestVersionAsync (false, null, UpdateManager.VersionKind.Optional));
		await Assert.ThrowsAsync<HttpRequestException> (() => UpdateManager.QueryLatestVersionAsync (true, null, UpdateManager.VersionKind.Optional));
	}

	/// <summary>
	/// A script is shared under this machine's update key, found again and deleted. The key is kept in the store: the next
	/// process of the program (here LINQPad.Runtime loaded afresh, with its own statics) reads the same key, so sharing
	/// the script again from it finds it with the address to delete it through.
	/// </summary>
	[Fact]
	public async Task A_script_is_shared_found_again_and_deleted ()
	{
		var script = Encoding.UTF8.GetBytes ("<Query Kind=\"Statements\" />\n\n" + string.Concat (Enumerable.Repeat ("\"shared\".Dump();\n", 40)));
		var key = UserOptionsLive.Instance.InstantShareUpdateKey;
		var first = await InstantShare.UploadAsync (script, key, default);
		Assert.False (first.AlreadyThere);
		Assert.Contains ("updatekey=" + key, first.UpdateUri);
		// The deflated upload arrived whole.
		Assert.Equal (script, await new HttpClient().GetByteArrayAsync (first.ShareUri));

		var next = new AssemblyLoadContext ("next process", true).LoadFromAssemblyPath (typeof (UserOptionsLive).Assembly.Location).GetType ("LINQPad.UserOptionsLive");
		var again = await InstantShare.UploadAsync (script, (long) next.GetProperty ("InstantShareUpdateKey").GetValue (next.GetProperty ("Instance").GetValue (null)), default);
		Assert.True (again.AlreadyThere);
		Assert.Equal (first.ShareUri, again.ShareUri);
		// Shared from another machine (another key): no address to delete it through.
		Assert.Null ((await InstantShare.UploadAsync (script, 7, default)).UpdateUri);

		var wrongKey = await Assert.ThrowsAsync<HttpRequestException> (() => InstantShare.DeleteAsync (again.UpdateUri.Replace ("=" + key, "=7")));
		Assert.Equal (HttpStatusCode.Forbidden, wrongKey.StatusCode);
		Assert.Contains ("doesn't match", wrongKey.Message);
		await InstantShare.DeleteAsync (again.UpdateUri);
		Assert.Equal (HttpStatusCode.NotFound, (await new HttpClient().GetAsync (first.ShareUri)).StatusCode);
	}

	/// <summary>
	/// Upload to Share writes the query with My Extensions' references and packages (MyExtensionsManager), as the command
	/// hands them to ShareUploadWindow: they go into the shared query's header, but for the packages it already names;
	/// a query with My Extensions turned off goes without them.
	/// </summary>
	[Fact]
	public void A_query_shared_with_My_Extensions_carries_their_references_and_packages ()
	{
		var saved = MyExtensionsManager.QueryFilePath;
		MyExtensionsManager.QueryFilePath = Path.Combine (_folder, "Plugins", "MyExtensions.linq");
		try
		{
			Directory.CreateDirectory (Path.Combine (_folder, "Plugins"));
			File.WriteAllText (MyExtensionsManager.QueryFilePath, "<Query Kind=\"Program\">\n  <Reference>Helpers.dll</Reference>\n  <NuGetReference>Demo.Ext</NuGetReference>\n  <NuGetReference>demo.own</NuGetReference>\n</Query>\n\nvoid Main() { }");
			var query = new QueryCore { QueryKind = ScriptLanguage.Statements, NuGetReferences = [new NuGetPackageRef ("Demo.Own")] };
			query.SetSource ("\"shared\".Dump();");
			var path = Path.Combine (_folder, "Shared.linq");
			var myExtensions = MyExtensionsManager.GetReferencesAndPackages();
			using (var writer = new StreamWriter (path))
				query.WriteTo (writer, query.FilePath, true, true, myExtensions.extensionPaths, myExtensions.packages);

			var shared = new QueryCore();
			shared.Open (path, false, true, null, null);
			Assert.Equal (["Demo.Own", "Demo.Ext"], shared.NuGetReferences.Select (p => p.ID));
			Assert.Equal ([Path.Combine (_folder, "Plugins", "Helpers.dll")], shared.AdditionalReferences);
			Assert.Equal ("\"shared\".Dump();", shared.Source);

			query.DisableMyExtensions = true;
			using (var writer = new StreamWriter (path))
				query.WriteTo (writer, query.FilePath, true, true, myExtensions.extensionPaths, myExtensions.packages);
			shared.Open (path, false, true, null, null);
			Assert.Equal (["Demo.Own"], shared.NuGetReferences.Select (p => p.ID));
			Assert.Empty (shared.AdditionalReferences);
		}
		finally
		{
			MyExtensionsManager.QueryFilePath = saved;
		}
	}
}
