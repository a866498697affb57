using LINQPad.NuGetInterop;
using LINQPad.UI;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Packaging.Licenses;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;
using System.Runtime.Versioning;
using Xunit;

namespace LINQPad.Runtime.Compilation.Tests;

/// <summary>
/// The NuGet jobs against a local folder feed that the test makes: Demo.Samples 1.2.0 (tagged as a samples package,
/// MIT licence to accept) needs Demo.Helpers ≥ 1.0.0 (the feed has 1.0.0 and 1.1.0); Demo.Plain has no samples tag.
/// The package cache (NUGET_PACKAGES) and the settings folder are the test's own.
/// </summary>
public class NuGetTests : IDisposable
{
	readonly TempFolder _tmp = new();
	readonly string _oldPackages = Environment.GetEnvironmentVariable ("NUGET_PACKAGES"), _oldSettings = LocalUserOptions.Instance.SettingsFolder;

	public NuGetTests ()
	{
		Environment.SetEnvironmentVariable ("NUGET_PACKAGES", _tmp.File ("cache"));
		LocalUserOptions.Instance.SettingsFolder = _tmp.File ("settings");
		Directory.CreateDirectory (_tmp.File ("feed"));
		Pack ("Demo.Helpers", "1.0.0", null);
		Pack ("Demo.Helpers", "1.1.0", null);
		Pack ("Demo.Samples", "1.2.0", "Demo.Helpers", tags: NugetManager.SamplesTag,
			code: "namespace Demo { public static class Greeter { public static string Hi () => \"hi\"; } }");
		Pack ("Demo.Plain", "1.0.0", null);

		// The user's source list: the feed, with the official source disabled (no network here).
		NuGetOptions.Refresh();
		NuGetOptions.Instance.Sources.ForEach (s => s.Enabled = false);
		NuGetOptions.Instance.Sources.Add (new NuGetSourceItem (1, "Local", _tmp.File ("feed")));
		NuGetOptions.Instance.SaveAndOverwrite();
		NuGetOptions.Refresh();
		NuGetClient.ClearCredentialCache();
	}

	public void Dispose ()
	{
		Environment.SetEnvironmentVariable ("NUGET_PACKAGES", _oldPackages);
		LocalUserOptions.Instance.SettingsFolder = _oldSettings;
		NuGetOptions.Refresh();
		NuGetClient.ClearCredentialCache();
		_tmp.Dispose();
	}

	void Pack (string id, string version, string dependency, string tags = null, string code = "namespace Demo { class X { } }")
	{
		var refs = FrameworkResolver.Running.GetReferenceAssemblies().Select (f => MetadataReference.CreateFromFile (f));
		var dll = new MemoryStream();
		Assert.True (CSharpCompilation.Create (id, [CSharpSyntaxTree.ParseText (code)], refs, new (OutputKind.DynamicallyLinkedLibrary)).Emit (dll).Success);
		var builder = new PackageBuilder { Id = id, Version = NuGetVersion.Parse (version), Description = id };
		builder.Authors.Add ("Tester");
		if (tags != null)
		{
			builder.Tags.Add (tags);
			builder.RequireLicenseAcceptance = true;
			builder.LicenseMetadata = new LicenseMetadata (LicenseType.Expression, "MIT", NuGetLicenseExpression.Parse ("MIT"), null, LicenseMetadata.EmptyVersion);
		}
		builder.Files.Add (new InMemoryFile ("lib/net10.0/" + id + ".dll", dll.ToArray()));
		if (dependency != null)
			builder.DependencyGroups.Add (new PackageDependencyGroup (NuGetFramework.Parse ("net10.0"), [new PackageDependency (dependency, VersionRange.Parse ("1.0.0"))]));
		using var file = File.Create (_tmp.File ($"feed/{id}.{version}.nupkg"));
		builder.Save (file);
	}

	class InMemoryFile (string path, byte[] bytes) : IPackageFile
	{
		public string Path => path;
		public string EffectivePath => path;
		public FrameworkName TargetFramework => null;
		public NuGetFramework NuGetFramework => null;
		public DateTimeOffset LastWriteTime => DateTimeOffset.Now;
		public Stream GetStream () => new MemoryStream (bytes);
	}

	bool InCache (string id, string version) => Directory.Exists (_tmp.File ($"cache/{id.ToLowerInvariant()}/{version}"));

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
		Assert.True (InCache ("Demo.Samples", "1.2.0"));
		Assert.True (InCache ("Demo.Helpers", "1.0.0"));      // the lowest version the dependency allows
		Assert.False (InCache ("Demo.Helpers", "1.1.0"));
		Assert.Equal ("Demo.Samples", Assert.Single (manager.NuGetReferences).ID);
		Assert.Equal ("Demo.Samples", Assert.Single (result.PackagesRequiringAcceptance).ID);

		// A query that references it now compiles against it.
		var q = new QueryCore { QueryKind = ScriptLanguage.Statements, NuGetReferences = manager.NuGetReferences };
		q.SetSource ("string s = Demo.Greeter.Hi();");
		var compiled = await TempFolder.Services.CreateQueryCompiler (q, null, null, new ExecutionModel.QueryCompilationOptions()).CompileAsync();
		Assert.True (compiled.Successful, string.Join ("\n", compiled.Diagnostics));

		// Declining the licence takes the fetched packages out of the cache again.
		result.RejectLicense();
		Assert.False (InCache ("Demo.Samples", "1.2.0"));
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
		Directory.Delete (_tmp.File ("cache/demo.helpers"), true);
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
		Assert.False (Directory.Exists (_tmp.File ("cache/no.such.package")));

		// Nor is a package without samples found in the free edition.
		Assert.Empty (await manager.SearchAsync ("Demo.Plain"));
	}
}
