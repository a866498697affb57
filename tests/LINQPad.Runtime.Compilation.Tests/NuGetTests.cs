using LINQPad.ExecutionModel;
using LINQPad.NuGetInterop;
using LINQPad.UI;
using NuGet.Packaging.Core;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;
using Xunit;

namespace LINQPad.Runtime.Compilation.Tests;

/// <summary>The NuGet jobs against a local folder feed that the test makes (see LocalFeed).</summary>
public class NuGetTests : IDisposable
{
	readonly TempFolder _tmp = new();
	readonly LocalFeed _feed = new();

	public void Dispose ()
	{
		_feed.Dispose();
		_tmp.Dispose();
	}

	[Fact]
	public async Task SearchFindsAPackageAndInstallPutsItWithItsDependencyIntoThePackageCache ()
	{
		var manager = new NugetManager();
		manager.Initialize (false, "10.0");

		// The free edition finds only packages that include samples.
		var found = await manager.SearchAsync ("Demo");
		Assert.Equal ("Demo.Samples", Assert.Single (found).Identity.Id);

		var result = await manager.InstallAsync (new NuGetPackageRef ("Demo.Samples"));
		Assert.True (result.Successful, result.ErrorMessage);
		Assert.True (_feed.InCache ("Demo.Samples", "1.2.0"));
		Assert.True (_feed.InCache ("Demo.Helpers", "1.0.0"));      // the lowest version the dependency allows
		Assert.False (_feed.InCache ("Demo.Helpers", "1.1.0"));
		Assert.Equal ("Demo.Samples", Assert.Single (manager.NuGetReferences).ID);
		Assert.Equal ("Demo.Samples", Assert.Single (result.PackagesRequiringAcceptance).ID);

		// A query that references it now compiles against it.
		var q = new QueryCore { QueryKind = ScriptLanguage.Statements, NuGetReferences = manager.NuGetReferences };
		q.SetSource ("string s = Demo.Greeter.Hi();");
		var compiled = await TempFolder.Services.CreateQueryCompiler (q, null, null, new ExecutionModel.QueryCompilationOptions()).CompileAsync();
		Assert.True (compiled.Successful, string.Join ("\n", compiled.Diagnostics));

		// Declining the licence takes the fetched packages out of the cache again.
		result.RejectLicense();
		Assert.False (_feed.InCache ("Demo.Samples", "1.2.0"));

		// Remove takes the package out of the query's references.
		manager.Remove (manager.NuGetReferences[0]);
		Assert.Empty (manager.NuGetReferences);
	}

	/// <summary>
	/// A query over a package that needs another runs in the query process and uses the other's type; a package with
	/// ref/ and lib/ compiles against its reference assembly and runs with its own.
	/// </summary>
	[Fact]
	public async Task AQueryRunsWithItsPackagesDependenciesAndTheirLibAssemblies ()
	{
		var manager = new NugetManager();
		manager.Initialize (false, "10.0");
		Assert.True ((await manager.InstallAsync (new NuGetPackageRef ("Demo.Samples"))).Successful);
		Assert.True ((await manager.InstallAsync (new NuGetPackageRef ("Demo.Split"))).Successful);

		var q = new QueryCore { QueryKind = ScriptLanguage.Statements, NuGetReferences = manager.NuGetReferences };
		q.SetSource ("Demo.Greeter.Hi().Dump();\nDemo.Helper.Name.Dump();\nDemo.Split.Run().Dump();");
		var compiler = TempFolder.Services.CreateQueryCompiler (q, null, null, new QueryCompilationOptions());
		var compiled = await compiler.CompileAsync();
		Assert.True (compiled.Successful, string.Join ("\n", compiled.Diagnostics));
		Assert.Contains (compiler.Program.Input.References, r => r.Replace ('\\', '/').EndsWith ("demo.split/1.0.0/ref/net10.0/Demo.Split.dll"));

		using var process = ProcessClient.Start (null, "NuGet test");
		var run = await process.RunAsync (compiler, compiled).WaitAsync (TimeSpan.FromSeconds (60));
		Assert.Null (run.Error);
		Assert.Equal ("hi from helper\nhelper\nran\n", run.Text.ReplaceLineEndings ("\n"));
	}

	/// <summary>A package with ref/ and lib/ that only a #load-ed query, or only My Extensions, names runs with its lib assembly too.</summary>
	[Fact]
	public async Task PackagesOfLoadedQueriesAndMyExtensionsRunWithTheirLibAssemblies ()
	{
		var manager = new NugetManager();
		manager.Initialize (false, "10.0");
		Assert.True ((await manager.InstallAsync (new NuGetPackageRef ("Demo.Split"))).Successful);
		const string header = "<Query Kind=\"Program\">\n  <NuGetReference>Demo.Split</NuGetReference>\n</Query>\n\nvoid Main () { }\n";
		_tmp.Write ("Loaded.linq", header + "public static class Loaded { public static string Run () => \"load \" + Demo.Split.Run (); }");
		Assert.Equal ("load ran\n", await RunAsync ("#load \"Loaded.linq\"\nLoaded.Run ().Dump();"));
		_tmp.Write (Path.Combine ("Plugins", "MyExtensions.linq"), header + "public static class MyExtensions { public static string Ext (this string s) => s + Demo.Split.Run (); }");
		Assert.Equal ("ext ran\n", await RunAsync ("\"ext \".Ext ().Dump();"));

		async Task<string> RunAsync (string source)
		{
			var compiler = TempFolder.Open (_tmp.Write ("Query.linq", "<Query Kind=\"Statements\" />\n\n" + source)).GetCompiler (false, false);
			var compiled = await compiler.CompileAsync();
			Assert.True (compiled.Successful, string.Join ("\n", compiled.Diagnostics));
			using var process = ProcessClient.Start (null, "NuGet test");
			var run = await process.RunAsync (compiler, compiled).WaitAsync (TimeSpan.FromSeconds (60));
			Assert.Null (run.Error);
			return run.Text.ReplaceLineEndings ("\n");
		}
	}

	[Fact]
	public async Task AQueryReferencingPackagesNotDownloadedYieldsThePromptInfo ()
	{
		var path = _tmp.Write ("Query.linq", "<Query Kind=\"Expression\">\n  <NuGetReference>Demo.Samples</NuGetReference>\n</Query>\n\nDemo.Greeter.Hi()");
		var info = NuGetPromptInfo.ForQuery (TempFolder.Open (path));
		Assert.Equal ("Query", info.EntityName);
		Assert.True (info.Missing.Any (info.CheckFrameworkReferenceAssembliesToo));
		var family = Assert.Single (info.Missing.DirectReferences);
		Assert.Equal ("Demo.Samples", family.MainPackageRef.ID);
		Assert.False (family.IsDownloaded);
		Assert.False (info.Missing.CanRestoreWithoutAsking());

		// With the package there but its dependency gone, the dependency is what's missing, and no new package needs asking for.
		Assert.True ((await family.InstallAsync (NuGetClient.Default, NuGetServices.GetNuGetFramework ("10.0"), false, true, null, new SourceCacheContext(), default, null)).Successful);
		Directory.Delete (_feed.File ("cache/demo.helpers"), true);
		var missing = NuGetPromptInfo.ForQuery (TempFolder.Open (path)).Missing;
		Assert.True (Assert.Single (missing.DirectReferences).IsDownloaded);
		Assert.Equal (new PackageIdentity ("Demo.Helpers", NuGetVersion.Parse ("1.0.0")), Assert.Single (missing.Transitives));
		Assert.True (missing.CanRestoreWithoutAsking());
		Assert.True ((await NuGetClient.Default.RestorePackageToUserCache (missing.Transitives[0], new SourceCacheContext(), default)).Successful);
		Assert.False (NuGetPromptInfo.ForQuery (TempFolder.Open (path)).Missing.Any (false));
	}

	[Fact]
	public async Task APackageIdNotInTheFeedGivesAnErrorAndInstallsNothing ()
	{
		var manager = new NugetManager();
		manager.Initialize (false, "10.0");
		var result = await manager.InstallAsync (new NuGetPackageRef ("No.Such.Package"));
		Assert.False (result.Successful);
		Assert.Equal ("Unable to find package 'No.Such.Package'.", result.ErrorMessage);
		Assert.Empty (manager.NuGetReferences);
		Assert.False (Directory.Exists (_feed.File ("cache/no.such.package")));

		// Nor is a package without samples found in the free edition.
		Assert.Empty (await manager.SearchAsync ("Demo.Plain"));
	}
}
