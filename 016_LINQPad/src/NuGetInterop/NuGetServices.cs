/*
 * The local NuGet package folder as the Copilot loader needs it: which packages of a family (a
 * package and its dependencies, as listed in its .nuspec) are present for a target framework.
 */
using System.Xml.Linq;
using NuGet.Frameworks;
using NuGet.Versioning;

namespace LINQPad.NuGetInterop;

/// <summary>A package in the local folder.</summary>
internal class PackageInfo
{
	public readonly string ID;
	public readonly NuGetVersion Version;
	/// <summary>Its folder (…/id/version).</summary>
	public readonly string Folder;

	public PackageInfo (string id, NuGetVersion version, string folder) => (ID, Version, Folder) = (id, version, folder);
	public override string ToString () => ID + " " + Version;
}

/// <summary>A package that isn't in the local folder, with the package that asked for it.</summary>
internal record PackageFamily (string ID, VersionRange Range, string RequiredBy);

internal static class NuGetServices
{
	/// <summary>The local package folder (NUGET_PACKAGES or ~/.nuget/packages).</summary>
	public static string UserPackagesRoot => ReferenceSet.LocalPackagesRoot;

	/// <summary>The framework of a .NET version given as major.minor.</summary>
	public static NuGetFramework GetNuGetFramework (string majorMinor) => NuGetFramework.Parse ("net" + majorMinor);

	/// <summary>
	/// The packages (and their dependencies for the framework, transitively) that are in the local folder,
	/// and those that are missing. A dependency takes the lowest local version in its range.
	/// </summary>
	public static (PackageInfo[] Packages, PackageFamily[] Missing, string[] Errors) GetPackagesForFamilies (NuGetFramework framework,
		IEnumerable<NuGetPackageRef> roots, bool includePrerelease, bool includeDependencies)
	{
		var found = new Dictionary<string, PackageInfo> (StringComparer.OrdinalIgnoreCase);
		var missing = new List<PackageFamily>();
		var errors = new List<string>();
		var queue = new Queue<(string id, VersionRange range, string requiredBy)> (roots.Select (r =>
			(r.ID, r.Version == null ? VersionRange.All : new VersionRange (r.Version, true, r.Version, true), (string)null)));
		var reducer = new FrameworkReducer();

		while (queue.Count > 0)
		{
			var (id, range, requiredBy) = queue.Dequeue();
			if (found.ContainsKey (id)) continue;
			var idFolder = Path.Combine (UserPackagesRoot, id.ToLowerInvariant());
			var version = !Directory.Exists (idFolder) ? null : Directory.GetDirectories (idFolder)
				.Select (d => NuGetVersion.TryParse (Path.GetFileName (d), out var v) ? v : null)
				.Where (v => v != null && range.Satisfies (v) && (includePrerelease || !v.IsPrerelease || range.MinVersion?.IsPrerelease == true))
				.OrderBy (v => v).FirstOrDefault();
			if (version == null)
			{
				missing.Add (new PackageFamily (id, range, requiredBy));
				continue;
			}
			var folder = Path.Combine (idFolder, version.ToNormalizedString().ToLowerInvariant());
			found[id] = new PackageInfo (id, version, folder);
			if (!includeDependencies) continue;

			var nuspec = Directory.GetFiles (folder, "*.nuspec").FirstOrDefault();
			if (nuspec == null) continue;
			try
			{
				var groups = XDocument.Load (nuspec).Descendants().Where (e => e.Name.LocalName == "group" && e.Parent?.Name.LocalName == "dependencies").ToArray();
				var nearest = reducer.GetNearest (framework, groups.Select (g => (string)g.Attribute ("targetFramework") is { } tf ? NuGetFramework.Parse (tf) : NuGetFramework.AnyFramework));
				foreach (var group in groups.Where (g => ((string)g.Attribute ("targetFramework") is { } tf ? NuGetFramework.Parse (tf) : NuGetFramework.AnyFramework).Equals (nearest)))
					foreach (var dep in group.Elements().Where (e => e.Name.LocalName == "dependency"))
						queue.Enqueue (((string)dep.Attribute ("id"), VersionRange.Parse ((string)dep.Attribute ("version") ?? "0.0.0"), id));
			}
			catch (Exception ex)
			{
				errors.Add ($"{nuspec}: {ex.Message}");
			}
		}
		return (found.Values.ToArray(), missing.ToArray(), errors.ToArray());
	}
}
