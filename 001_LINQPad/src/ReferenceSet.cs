using System.Xml.Linq;
using NuGet.Frameworks;
using NuGet.Versioning;

namespace LINQPad;

/// <summary>
/// The assemblies of a set of NuGet packages, read from the local package folder (NUGET_PACKAGES or
/// ~/.nuget/packages): for each package and its dependencies (as its .nuspec lists them for the target framework), the
/// ref (or lib) folder nearest to the target framework to compile against, and the lib folder to run with.
/// </summary>
public class ReferenceSet
{
	/// <summary>The assemblies to compile against.</summary>
	public readonly string[] CompilationPaths;
	/// <summary>The assemblies to run with (a ref folder holds reference assemblies, which can't be loaded for execution).</summary>
	public readonly string[] RuntimePaths;
	/// <summary>The packages that aren't in the local folder.</summary>
	public readonly NuGetPackageRef[] MissingPackages;

	ReferenceSet (string[] compilationPaths, string[] runtimePaths, NuGetPackageRef[] missing) =>
		(CompilationPaths, RuntimePaths, MissingPackages) = (compilationPaths, runtimePaths, missing);

	public static string LocalPackagesRoot => Environment.GetEnvironmentVariable ("NUGET_PACKAGES") is { Length: > 0 } p ? p
		: Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.UserProfile), ".nuget", "packages");

	/// <summary>
	/// The assemblies of the packages and their dependencies for a .NET version (major.minor). A package without a
	/// version takes the highest local one (a release version unless prerelease is allowed); a dependency the lowest
	/// local one in its range.
	/// </summary>
	public static ReferenceSet ForNuGetPackages (string runtimeVersion, bool includePrerelease, IEnumerable<NuGetPackageRef> packages)
	{
		var target = NuGetFramework.Parse ("net" + (runtimeVersion ?? Environment.Version.Major + "." + Environment.Version.Minor));
		var reducer = new FrameworkReducer();
		var paths = new List<string>();
		var runtimePaths = new List<string>();
		var missing = new List<NuGetPackageRef>();
		var queue = new Queue<(NuGetPackageRef Package, VersionRange DependencyRange)> (packages.Select (p => (p, (VersionRange)null)));
		var seen = new HashSet<string> (StringComparer.OrdinalIgnoreCase);

		while (queue.Count > 0)
		{
			var (p, range) = queue.Dequeue();
			if (!seen.Add (p.ID)) continue;
			var idFolder = Path.Combine (LocalPackagesRoot, p.ID.ToLowerInvariant());
			var versions = !Directory.Exists (idFolder) ? [] : Directory.GetDirectories (idFolder)
				.Select (d => (d, v: NuGetVersion.TryParse (Path.GetFileName (d), out var v) ? v : null))
				.Where (t => t.v != null && (!t.v.IsPrerelease || includePrerelease || p.AllowPrerelease || range?.MinVersion?.IsPrerelease == true)).ToArray();
			var versionFolder = !Directory.Exists (idFolder) ? null
				: range != null ? versions.Where (t => range.Satisfies (t.v)).OrderBy (t => t.v).Select (t => t.d).FirstOrDefault()
				: p.Version != null ? Path.Combine (idFolder, p.Version.ToNormalizedString().ToLowerInvariant())
				: versions.OrderByDescending (t => t.v).Select (t => t.d).FirstOrDefault();

			if (versionFolder == null || !Directory.Exists (versionFolder))
			{
				missing.Add (p);
				continue;
			}

			foreach (var kind in new[] { "ref", "lib" })
				if (Nearest (Path.Combine (versionFolder, kind)) is { } folder)
				{
					paths.AddRange (Directory.GetFiles (folder, "*.dll"));
					break;
				}
			if (Nearest (Path.Combine (versionFolder, "lib")) is { } libFolder)
				runtimePaths.AddRange (Directory.GetFiles (libFolder, "*.dll"));

			foreach (var (id, dependencyRange) in GetDependencies (versionFolder, target))
				queue.Enqueue ((new NuGetPackageRef (id), dependencyRange));
		}
		return new ReferenceSet (paths.Distinct (StringComparer.OrdinalIgnoreCase).ToArray(), runtimePaths.Distinct (StringComparer.OrdinalIgnoreCase).ToArray(), missing.ToArray());

		string Nearest (string root)
		{
			if (!Directory.Exists (root)) return null;
			var folders = Directory.GetDirectories (root).Select (f => (f, fw: NuGetFramework.ParseFolder (Path.GetFileName (f))))
				.Where (t => t.fw.IsSpecificFramework).ToArray();
			var nearest = reducer.GetNearest (target, folders.Select (t => t.fw));
			return nearest == null ? null : folders.First (t => t.fw.Equals (nearest)).f;
		}
	}

	/// <summary>The dependencies that a package's .nuspec lists for the framework (its nearest group, or the list without groups).</summary>
	static IEnumerable<(string Id, VersionRange Range)> GetDependencies (string versionFolder, NuGetFramework target)
	{
		if (Directory.GetFiles (versionFolder, "*.nuspec").FirstOrDefault() is not { } nuspec
			|| XDocument.Load (nuspec).Descendants().FirstOrDefault (e => e.Name.LocalName == "dependencies") is not { } dependencies)
			return [];
		var groups = dependencies.Elements().Where (e => e.Name.LocalName == "group").ToArray();
		var list = groups.Length == 0 ? dependencies : NuGetFrameworkUtility.GetNearest (groups, target,
			g => (string)g.Attribute ("targetFramework") is { Length: > 0 } fw ? NuGetFramework.Parse (fw) : NuGetFramework.AnyFramework);
		return list?.Elements().Where (e => e.Name.LocalName == "dependency")
			.Select (e => ((string)e.Attribute ("id"), VersionRange.Parse ((string)e.Attribute ("version") ?? "0.0.0"))) ?? [];
	}
}
