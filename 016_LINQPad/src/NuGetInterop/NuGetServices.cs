/*
 * The local NuGet package folder (the program's package cache): which packages of a family (a package and
 * its dependencies, as listed in its .nuspec) are present for a target framework, and which are missing.
 */
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Versioning;

namespace LINQPad.NuGetInterop;

/// <summary>A package in the local folder.</summary>
public class PackageInfo
{
	public readonly string ID;
	public readonly NuGetVersion Version;
	/// <summary>Its folder (…/id/version).</summary>
	public readonly string Folder;

	public PackageInfo (string id, NuGetVersion version, string folder) => (ID, Version, Folder) = (id, version, folder);

	/// <summary>The package in the program's package cache.</summary>
	public PackageInfo (string id, NuGetVersion version) : this (id, version, NuGetServices.GetPackageFolder (id, version)) { }

	public PackageIdentity Identity => new (ID, Version);
	public bool IsDownloaded => Directory.Exists (Folder);

	NuspecReader _nuspec;
	/// <summary>The package's .nuspec (null if it has none).</summary>
	public NuspecReader Nuspec => _nuspec ??= Directory.Exists (Folder) && Directory.GetFiles (Folder, "*.nuspec").FirstOrDefault() is { } f ? new NuspecReader (f) : null;

	public string[] Authors => (Nuspec?.GetAuthors() ?? "").Split (',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
	public string LicenseUrl => Nuspec?.GetLicenseUrl();
	public bool RequiresLicenseAcceptance => Nuspec?.GetRequireLicenseAcceptance() == true;

	/// <summary>The licence expression the package declares, else one read from its licence URL (null if neither says).</summary>
	public string GetInferredLicense ()
	{
		if (Nuspec?.GetLicenseMetadata() is { Type: LicenseType.Expression } lm) return lm.License;
		// e.g. https://licenses.nuget.org/MIT, https://opensource.org/licenses/Apache-2.0
		var url = LicenseUrl?.TrimEnd ('/');
		return url != null && (url.Contains ("licenses.nuget.org/") || url.Contains ("opensource.org/licenses/")) ? url[(url.LastIndexOf ('/') + 1)..] : null;
	}

	/// <summary>The licence identifiers in the inferred licence (the operands of an expression such as "MIT OR Apache-2.0").</summary>
	public string[] GetInferredLicenses () => (GetInferredLicense() ?? "")
		.Split ([' ', '(', ')'], StringSplitOptions.RemoveEmptyEntries)
		.Where (s => s is not ("OR" or "AND" or "WITH")).ToArray();

	public override string ToString () => ID + " " + Version;
}

public static class NuGetServices
{
	/// <summary>The local package folder (NUGET_PACKAGES or ~/.nuget/packages).</summary>
	public static string UserPackagesRoot => ReferenceSet.LocalPackagesRoot;

	public static string GetPackageFolder (string id, NuGetVersion version) =>
		Path.Combine (UserPackagesRoot, id.ToLowerInvariant(), version.ToNormalizedString().ToLowerInvariant());

	/// <summary>The framework of a .NET version given as major.minor (null: the running one).</summary>
	public static NuGetFramework GetNuGetFramework (string majorMinor) =>
		NuGetFramework.Parse ("net" + (majorMinor ?? Environment.Version.Major + "." + Environment.Version.Minor));

	/// <summary>The lowest version in the local folder that the range allows, or null.</summary>
	public static NuGetVersion FindLocalVersion (string id, VersionRange range, bool includePrerelease)
	{
		var idFolder = Path.Combine (UserPackagesRoot, id.ToLowerInvariant());
		return !Directory.Exists (idFolder) ? null : Directory.GetDirectories (idFolder)
			.Select (d => NuGetVersion.TryParse (Path.GetFileName (d), out var v) ? v : null)
			.Where (v => v != null && range.Satisfies (v) && (includePrerelease || !v.IsPrerelease || range.MinVersion?.IsPrerelease == true))
			.OrderBy (v => v).FirstOrDefault();
	}

	public static VersionRange GetRange (NuGetPackageRef r) => r.Version == null ? VersionRange.All : new VersionRange (r.Version, true, r.Version, true);

	/// <summary>The dependencies that a package's .nuspec lists for the framework (its nearest group).</summary>
	public static PackageDependency[] GetDependencies (PackageInfo package, NuGetFramework framework) =>
		package.Nuspec is { } nuspec && NuGetFrameworkUtility.GetNearest (nuspec.GetDependencyGroups(), framework) is { } group ? group.Packages.ToArray() : [];

	/// <summary>
	/// The packages (and their dependencies for the framework, transitively) that are in the local folder,
	/// the families that miss their main package or a dependency, and the missing dependencies of the
	/// families whose main package is there. A dependency takes the lowest local version in its range.
	/// </summary>
	static (PackageInfo[] Packages, PackageFamily[] Missing, PackageIdentity[] MissingDependencies, string[] Errors) Walk (NuGetFramework framework,
		IEnumerable<NuGetPackageRef> roots, bool includePrerelease, bool includeDependencies)
	{
		var found = new Dictionary<string, PackageInfo> (StringComparer.OrdinalIgnoreCase);
		var missing = new List<PackageFamily>();
		var missingDependencies = new List<PackageIdentity>();
		var errors = new List<string>();

		foreach (var root in roots)
		{
			var queue = new Queue<(string id, VersionRange range)>();
			queue.Enqueue ((root.ID, GetRange (root)));
			bool familyComplete = true;
			while (queue.Count > 0)
			{
				var (id, range) = queue.Dequeue();
				if (found.ContainsKey (id)) continue;
				var version = FindLocalVersion (id, range, includePrerelease || root.AllowPrerelease);
				if (version == null)
				{
					// The main package's dependencies are unknown while it is missing: only a present family lists them.
					if (id != root.ID) missingDependencies.Add (new PackageIdentity (id, range.MinVersion));
					familyComplete = false;
					continue;
				}
				var package = found[id] = new PackageInfo (id, version);
				if (!includeDependencies) continue;
				try
				{
					foreach (var dep in GetDependencies (package, framework))
						queue.Enqueue ((dep.Id, dep.VersionRange));
				}
				catch (Exception ex)
				{
					errors.Add ($"{package.Folder}: {ex.Message}");
				}
			}
			if (!familyComplete) missing.Add (PackageFamily.Get (root));
		}
		return (found.Values.ToArray(), missing.ToArray(), missingDependencies.ToArray(), errors.ToArray());
	}

	/// <summary>
	/// The packages (and their dependencies for the framework, transitively) that are in the local folder,
	/// and the families that are incomplete there.
	/// </summary>
	public static (PackageInfo[] Packages, PackageFamily[] Missing, string[] Errors) GetPackagesForFamilies (NuGetFramework framework,
		IEnumerable<NuGetPackageRef> roots, bool includePrerelease, bool includeDependencies)
	{
		var (packages, missing, _, errors) = Walk (framework, roots, includePrerelease, includeDependencies);
		return (packages, missing, errors);
	}

	/// <summary>
	/// What the references need that the local folder lacks, for each .NET version (major.minor); with
	/// checkFrameworkReferenceAssemblies also the reference-assembly packs of versions the SDK doesn't hold.
	/// </summary>
	public static MissingNuGets GetMissingNuGets (IEnumerable<NuGetPackageRef> references, string[] runtimeVersions, bool checkFrameworkReferenceAssemblies)
	{
		var families = new List<PackageFamily>();
		var transitives = new List<PackageIdentity>();
		var frameworks = new List<PackageIdentity>();
		foreach (var runtime in runtimeVersions is { Length: > 0 } ? runtimeVersions : [null])
		{
			var (_, missing, missingDependencies, _) = Walk (GetNuGetFramework (runtime), references, false, true);
			families.AddRange (missing.Except (families));
			transitives.AddRange (missingDependencies.Except (transitives));
			if (checkFrameworkReferenceAssemblies && FrameworkResolver.GetBest (runtime).ReferenceAssemblyCoreFolder == null
				&& NuGetVersion.TryParse (runtime + ".0", out var fx))
				frameworks.Add (new PackageIdentity (FrameworkResolver.RefPackID, fx));
		}
		return new MissingNuGets (families.ToArray(), transitives.ToArray(), frameworks.ToArray());
	}
}
