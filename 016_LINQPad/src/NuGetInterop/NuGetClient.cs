using System.Collections.Concurrent;
using NuGet.Common;
using NuGet.Configuration;
using NuGet.Frameworks;
using NuGet.Packaging.Core;
using NuGet.Packaging.Signing;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;

namespace LINQPad.NuGetInterop;

/// <summary>
/// Searches the package sources and downloads packages with their dependencies into the package cache, with
/// NuGet.Protocol's resources; each package is extracted as NuGet's own restore lays it out.
/// </summary>
public class NuGetClient
{
	/// <summary>What the prompt shows to help judge a package: where it lives, who made it, how used and how old it is.</summary>
	public record SafetyInfo (Uri ProjectUri, string Authors, long? DownloadCount, int? ReleaseCount, int? YearFirstReleased);

	static NuGetClient _default;
	/// <summary>The client of the sources that the NuGet options enable.</summary>
	public static NuGetClient Default => _default ??= new NuGetClient (NuGetOptions.Instance.EnabledSourceUris);

	/// <summary>Drops the default client with its repositories, whose HTTP handlers keep the feeds' credentials.</summary>
	public static void ClearCredentialCache () => _default = null;

	static readonly ILogger _logger = new NuGetLogger();

	public readonly string[] Sources;
	readonly ConcurrentDictionary<string, SourceRepository> _repositories = new (StringComparer.OrdinalIgnoreCase);

	public NuGetClient (IEnumerable<string> sources) => Sources = sources.ToArray();

	Task<T> GetResourceAsync<T> (string source, CancellationToken cancelToken) where T : class, INuGetResource =>
		_repositories.GetOrAdd (source, s => NuGet.Protocol.Core.Types.Repository.Factory.GetCoreV3 (s)).GetResourceAsync<T> (cancelToken);

	/// <summary>The latest version of each package that matches the term, from every source.</summary>
	public async Task<IPackageSearchMetadata[]> SearchAsync (string term, bool includePrerelease, int skip, int take, CancellationToken cancelToken)
	{
		var results = new List<IPackageSearchMetadata>();
		foreach (var source in Sources)
		{
			var search = await GetResourceAsync<PackageSearchResource> (source, cancelToken).CAF();
			results.AddRange (await search.SearchAsync (term, new SearchFilter (includePrerelease), skip, take, _logger, cancelToken).CAF());
		}
		return results.GroupBy (r => r.Identity.Id, StringComparer.OrdinalIgnoreCase).Select (g => g.MaxBy (r => r.Identity.Version)).ToArray();
	}

	/// <summary>The versions of a package that the sources hold.</summary>
	async Task<NuGetVersion[]> GetVersionsAsync (string id, string[] sources, SourceCacheContext cacheContext, CancellationToken cancelToken)
	{
		var versions = new List<NuGetVersion>();
		foreach (var source in sources)
		{
			var finder = await GetResourceAsync<FindPackageByIdResource> (source, cancelToken).CAF();
			versions.AddRange (await finder.GetAllVersionsAsync (id, cacheContext, _logger, cancelToken).CAF());
		}
		return versions.Distinct().ToArray();
	}

	/// <summary>Extracts the package from the first source that has it into the package cache; false if none has it.</summary>
	async Task<bool> DownloadAsync (PackageIdentity identity, string[] sources, SourceCacheContext cacheContext, CancellationToken cancelToken)
	{
		foreach (var source in sources)
		{
			var finder = await GetResourceAsync<FindPackageByIdResource> (source, cancelToken).CAF();
			using var stream = new MemoryStream();
			if (!await finder.CopyNupkgToStreamAsync (identity.Id, identity.Version, stream, cacheContext, _logger, cancelToken).CAF()) continue;
			stream.Position = 0;
			using var added = await GlobalPackagesFolderUtility.AddPackageAsync (source, identity, stream, NuGetServices.UserPackagesRoot, Guid.Empty,
				ClientPolicyContext.GetClientPolicy (NullSettings.Instance, _logger), _logger, cancelToken).CAF();
			return true;
		}
		return false;
	}

	internal async Task<NuGetDownloadResult> InstallAsync (PackageFamily family, NuGetFramework framework, bool isRestore, bool includeDependencies, string[] sources,
		SourceCacheContext cacheContext, CancellationToken cancelToken, Action<string> progress)
	{
		sources ??= Sources;
		var main = family.MainPackageRef;
		progress?.Invoke ("Resolving " + main.ID);

		var version = main.Version
			?? (isRestore ? NuGetServices.FindLocalVersion (main.ID, VersionRange.All, main.AllowPrerelease) : null)
			?? (await GetVersionsAsync (main.ID, sources, cacheContext, cancelToken).CAF()).Where (v => main.AllowPrerelease || !v.IsPrerelease).Max();
		if (version == null) return NuGetDownloadResult.Error ($"Unable to find package '{main.ID}'.");

		// Dependencies take the lowest version that their range allows: one in the cache, else the lowest that a source has.
		var downloaded = new List<PackageInfo>();
		var done = new HashSet<string> (StringComparer.OrdinalIgnoreCase);
		var queue = new Queue<PackageIdentity> ([new PackageIdentity (main.ID, version)]);
		while (queue.TryDequeue (out var identity))
		{
			if (!done.Add (identity.Id)) continue;
			var package = new PackageInfo (identity.Id, identity.Version);
			if (!package.IsDownloaded)
			{
				progress?.Invoke ("Downloading " + identity);
				if (!await DownloadAsync (identity, sources, cacheContext, cancelToken).CAF())
					return NuGetDownloadResult.Error ($"Unable to find package '{identity}'.");
				downloaded.Add (package);
			}
			if (!includeDependencies) continue;
			foreach (var dep in NuGetServices.GetDependencies (package, framework))
			{
				var depVersion = NuGetServices.FindLocalVersion (dep.Id, dep.VersionRange, false)
					?? (await GetVersionsAsync (dep.Id, sources, cacheContext, cancelToken).CAF()).Where (dep.VersionRange.Satisfies).Min();
				if (depVersion == null)
					return NuGetDownloadResult.Error ($"Unable to find package '{dep.Id}' {dep.VersionRange.PrettyPrint()}, which {identity.Id} needs.");
				queue.Enqueue (new PackageIdentity (dep.Id, depVersion));
			}
		}
		return new NuGetDownloadResult
		{
			PackagesRequiringAcceptance = downloaded.Where (NuGetOptions.Instance.RequiresAcceptance).ToArray(),
			// Declining takes back everything that this install fetched.
			RejectLicense = () => downloaded.ForEach (p => Directory.Delete (p.Folder, true)),
		};
	}

	/// <summary>Puts one package into the package cache (for a version-less one, the latest release).</summary>
	public async Task<NuGetDownloadResult> RestorePackageToUserCache (PackageIdentity identity, SourceCacheContext cacheContext, CancellationToken cancelToken)
	{
		if (!identity.HasVersion && (await GetVersionsAsync (identity.Id, Sources, cacheContext, cancelToken).CAF()).Where (v => !v.IsPrerelease).Max() is { } latest)
			identity = new PackageIdentity (identity.Id, latest);
		if (identity.HasVersion && new PackageInfo (identity.Id, identity.Version).IsDownloaded) return new NuGetDownloadResult();
		return identity.HasVersion && await DownloadAsync (identity, Sources, cacheContext, cancelToken).CAF()
			? new NuGetDownloadResult() : NuGetDownloadResult.Error ($"Unable to find package '{identity}'.");
	}

	/// <summary>Puts a .NET version's reference-assembly pack into the package cache: its latest patch (of the version's major.minor).</summary>
	public async Task<NuGetDownloadResult> RestoreFxReferenceAssemblyPackageToUserCacheAsync (PackageIdentity identity, SourceCacheContext cacheContext, CancellationToken cancelToken)
	{
		var latest = (await GetVersionsAsync (identity.Id, Sources, cacheContext, cancelToken).CAF())
			.Where (v => !v.IsPrerelease && v.Major == identity.Version.Major && v.Minor == identity.Version.Minor).Max();
		return latest == null ? NuGetDownloadResult.Error ($"Unable to find package '{identity.Id}' {identity.Version.Major}.{identity.Version.Minor}.")
			: await RestorePackageToUserCache (new PackageIdentity (identity.Id, latest), cacheContext, cancelToken).CAF();
	}

	/// <summary>The package's details from the first source that has it; null if none has it.</summary>
	public async Task<SafetyInfo> GetPackageSafetyInfoAsync (string id, SourceCacheContext cacheContext)
	{
		foreach (var source in Sources)
		{
			var metadata = await GetResourceAsync<PackageMetadataResource> (source, default).CAF();
			var versions = (await metadata.GetMetadataAsync (id, true, false, cacheContext, _logger, default).CAF()).ToArray();
			if (versions.Length == 0) continue;
			var latest = versions.MaxBy (v => v.Identity.Version);
			return new SafetyInfo (latest.ProjectUrl, latest.Authors, latest.DownloadCount, versions.Length, versions.Min (v => v.Published)?.Year);
		}
		return null;
	}
}
