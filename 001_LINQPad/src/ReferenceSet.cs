using NuGet.Frameworks;
using NuGet.Versioning;

namespace LINQPad;

/// <summary>
/// The assemblies of a set of NuGet packages, read from the local package folder (NUGET_PACKAGES or
/// ~/.nuget/packages): for each package, the lib (or ref) folder nearest to the target framework.
/// </summary>
public class ReferenceSet
{
	/// <summary>The assemblies to compile against.</summary>
	public readonly string[] CompilationPaths;
	/// <summary>The packages that aren't in the local folder.</summary>
	public readonly NuGetPackageRef[] MissingPackages;

	ReferenceSet (string[] compilationPaths, NuGetPackageRef[] missing) => (CompilationPaths, MissingPackages) = (compilationPaths, missing);

	public static string LocalPackagesRoot => Environment.GetEnvironmentVariable ("NUGET_PACKAGES") is { Length: > 0 } p ? p
		: Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.UserProfile), ".nuget", "packages");

	/// <summary>
	/// The assemblies of the packages for a .NET version (major.minor). A package without a version
	/// takes the highest local one (a release version unless prerelease is allowed).
	/// </summary>
	public static ReferenceSet ForNuGetPackages (string runtimeVersion, bool includePrerelease, IEnumerable<NuGetPackageRef> packages)
	{
		var target = NuGetFramework.Parse ("net" + (runtimeVersion ?? Environment.Version.Major + "." + Environment.Version.Minor));
		var reducer = new FrameworkReducer();
		var paths = new List<string>();
		var missing = new List<NuGetPackageRef>();

		foreach (var p in packages)
		{
			var idFolder = Path.Combine (LocalPackagesRoot, p.ID.ToLowerInvariant());
			var versionFolder = !Directory.Exists (idFolder) ? null
				: p.Version != null ? Path.Combine (idFolder, p.Version.ToNormalizedString().ToLowerInvariant())
				: Directory.GetDirectories (idFolder)
					.Select (d => (d, v: NuGetVersion.TryParse (Path.GetFileName (d), out var v) ? v : null))
					.Where (t => t.v != null && (!t.v.IsPrerelease || includePrerelease || p.AllowPrerelease))
					.OrderByDescending (t => t.v).Select (t => t.d).FirstOrDefault();

			if (versionFolder == null || !Directory.Exists (versionFolder))
			{
				missing.Add (p);
				continue;
			}

			foreach (var kind in new[] { "ref", "lib" })
			{
				var root = Path.Combine (versionFolder, kind);
				if (!Directory.Exists (root)) continue;
				var folders = Directory.GetDirectories (root).Select (f => (f, fw: NuGetFramework.ParseFolder (Path.GetFileName (f))))
					.Where (t => t.fw.IsSpecificFramework).ToArray();
				var nearest = reducer.GetNearest (target, folders.Select (t => t.fw));
				if (nearest == null) continue;
				paths.AddRange (Directory.GetFiles (folders.First (t => t.fw.Equals (nearest)).f, "*.dll"));
				break;
			}
		}
		return new ReferenceSet (paths.Distinct (StringComparer.OrdinalIgnoreCase).ToArray(), missing.ToArray());
	}
}
