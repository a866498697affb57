using LINQPad.NuGetInterop;
using NuGet.Frameworks;
using NuGet.Protocol.Core.Types;

namespace LINQPad.UI;

/// <summary>
/// The NuGet manager dialog's model: the packages that the query references, the search over the package
/// sources and the downloads in progress. The dialog shows it through NugetManagerView.
/// </summary>
public class NugetManager
{
	public const int PageSize = 20;
	/// <summary>The tag of packages that include samples: the only ones that the free edition may search for.</summary>
	public const string SamplesTag = "linqpad-samples";

	public NuGetPackageRef[] NuGetReferences { get; set; } = [];
	/// <summary>The namespaces to import, by the ID of the package that brings them.</summary>
	public Dictionary<string, string[]> NamespacesToAdd { get; } = new (StringComparer.OrdinalIgnoreCase);
	public List<NuGetPackageRef> ActiveDownloads { get; } = [];
	/// <summary>The dialog that shows this manager.</summary>
	public object Window { get; set; }
	public IPackageSearchMetadata[] SearchResults { get; private set; } = [];

	NuGetClient _client;
	NuGetFramework _framework;
	bool _forDrivers;
	readonly CancellationTokenSource _closed = new();

	static bool IsPremium => (AppHost.Instance as GuiAppHost)?.Edition >= AppEdition.Premium;

	public void Initialize (bool forDrivers, string netCoreVersion)
	{
		_forDrivers = forDrivers;
		_framework = NuGetServices.GetNuGetFramework (netCoreVersion);
		_client = NuGetClient.Default;
	}

	/// <summary>Lists the first page of packages before the user types a search.</summary>
	public Task FirstActivated () => SearchAsync ("");

	public async Task<IPackageSearchMetadata[]> SearchAsync (string term, bool includePrerelease = false)
	{
		var results = await _client.SearchAsync (term, includePrerelease, 0, PageSize, _closed.Token);
		if (!_forDrivers && !IsPremium)
			results = results.Where (r => (r.Tags ?? "").Split ([' ', ','], StringSplitOptions.RemoveEmptyEntries).Contains (SamplesTag, StringComparer.OrdinalIgnoreCase)).ToArray();
		return SearchResults = results;
	}

	/// <summary>Downloads the package with its dependencies and adds it to the references (its latest version unless the reference names one).</summary>
	public async Task<NuGetDownloadResult> InstallAsync (NuGetPackageRef package)
	{
		lock (ActiveDownloads) ActiveDownloads.Add (package);
		try
		{
			var result = await PackageFamily.Get (package).InstallAsync (_client, _framework, false, true, null, new SourceCacheContext(), _closed.Token, null);
			if (result.Successful) NuGetReferences = [.. NuGetPackageRef.Combine (NuGetReferences, [package])];
			return result;
		}
		finally
		{
			lock (ActiveDownloads) ActiveDownloads.Remove (package);
		}
	}

	/// <summary>Takes the package (and the namespaces it brings) out of the references; the package cache keeps it.</summary>
	public void Remove (NuGetPackageRef package)
	{
		NuGetReferences = [.. NuGetReferences.Where (r => !r.Equals (package))];
		NamespacesToAdd.Remove (package.ID);
	}

	/// <summary>Cancels the downloads and searches still running.</summary>
	public void OnClosed () => _closed.Cancel();
}
