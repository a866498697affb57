using LINQPad.NuGetInterop;
using LINQPad.UI;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Packaging.Licenses;
using NuGet.Versioning;
using System.Runtime.Versioning;
using Xunit;

namespace LINQPad.Runtime.Compilation.Tests;

/// <summary>
/// A local folder feed that the test makes, the only enabled package source: Demo.Samples 1.2.0 (tagged as a samples
/// package, MIT licence to accept) needs Demo.Helpers ≥ 1.0.0 (the feed has 1.0.0 and 1.1.0) and calls its Helper;
/// Demo.Plain has no samples tag; Demo.Split ships a reference assembly (ref/) beside its own (lib/).
/// The package cache (NUGET_PACKAGES) and the settings folder are the test's own.
/// </summary>
public class LocalFeed : IDisposable
{
	readonly string _root = Path.Combine (Path.GetTempPath(), "lp-feed-tests", Guid.NewGuid().ToString ("N"));
	readonly string _oldPackages = Environment.GetEnvironmentVariable ("NUGET_PACKAGES"), _oldSettings = LocalUserOptions.Instance.SettingsFolder;
	readonly Dictionary<string, MetadataReference> _built = new();

	public LocalFeed ()
	{
		Environment.SetEnvironmentVariable ("NUGET_PACKAGES", File ("cache"));
		LocalUserOptions.Instance.SettingsFolder = File ("settings");
		Directory.CreateDirectory (File ("feed"));
		const string helper = "namespace Demo { public static class Helper { public static string Name => \"helper\"; } }";
		Pack ("Demo.Helpers", "1.0.0", null, code: helper);
		Pack ("Demo.Helpers", "1.1.0", null, code: helper);
		Pack ("Demo.Samples", "1.2.0", "Demo.Helpers", tags: NugetManager.SamplesTag,
			code: "namespace Demo { public static class Greeter { public static string Hi () => \"hi from \" + Helper.Name; } }");
		Pack ("Demo.Plain", "1.0.0", null);
		Pack ("Demo.Split", "1.0.0", null, code: "namespace Demo { public static class Split { public static string Run () => \"ran\"; } }", withRef: true);

		// The user's source list: the feed, with the official source disabled (no network here).
		NuGetOptions.Refresh();
		NuGetOptions.Instance.Sources.ForEach (s => s.Enabled = false);
		NuGetOptions.Instance.Sources.Add (new NuGetSourceItem (1, "Local", File ("feed")));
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
		try { Directory.Delete (_root, true); } catch { }
	}

	public string File (string name) => Path.Combine (_root, name);

	public bool InCache (string id, string version) => Directory.Exists (File ($"cache/{id.ToLowerInvariant()}/{version}"));

	void Pack (string id, string version, string dependency, string tags = null, string code = "namespace Demo { class X { } }", bool withRef = false)
	{
		var refs = FrameworkResolver.Running.GetReferenceAssemblies().Select (f => MetadataReference.CreateFromFile (f)).Concat (_built.Values);
		MemoryStream dll = new(), refDll = new();
		Assert.True (CSharpCompilation.Create (id, [CSharpSyntaxTree.ParseText (code)], refs, new (OutputKind.DynamicallyLinkedLibrary)).Emit (dll, metadataPEStream: refDll).Success);
		_built[id] = MetadataReference.CreateFromImage (dll.ToArray());
		var builder = new PackageBuilder { Id = id, Version = NuGetVersion.Parse (version), Description = id };
		builder.Authors.Add ("Tester");
		if (tags != null)
		{
			builder.Tags.Add (tags);
			builder.RequireLicenseAcceptance = true;
			builder.LicenseMetadata = new LicenseMetadata (LicenseType.Expression, "MIT", NuGetLicenseExpression.Parse ("MIT"), null, LicenseMetadata.EmptyVersion);
		}
		builder.Files.Add (new InMemoryFile ("lib/net10.0/" + id + ".dll", dll.ToArray()));
		if (withRef) builder.Files.Add (new InMemoryFile ("ref/net10.0/" + id + ".dll", refDll.ToArray()));
		if (dependency != null)
			builder.DependencyGroups.Add (new PackageDependencyGroup (NuGetFramework.Parse ("net10.0"), [new PackageDependency (dependency, VersionRange.Parse ("1.0.0"))]));
		using var file = System.IO.File.Create (File ($"feed/{id}.{version}.nupkg"));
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
}
