using NuGet.Packaging.Core;

namespace LINQPad.NuGetInterop;

/// <summary>What a query (or another entity) references that the package cache lacks.</summary>
public class MissingNuGets
{
	/// <summary>The referenced packages whose family is incomplete (IsDownloaded: only dependencies are missing).</summary>
	public readonly PackageFamily[] DirectReferences;
	/// <summary>The missing dependencies of families whose main package is there.</summary>
	public readonly PackageIdentity[] Transitives;
	/// <summary>The reference-assembly packs of .NET versions that neither the SDK nor the cache holds.</summary>
	public readonly PackageIdentity[] Frameworks;

	public MissingNuGets (PackageFamily[] directReferences, PackageIdentity[] transitives, PackageIdentity[] frameworks) =>
		(DirectReferences, Transitives, Frameworks) = (directReferences, transitives, frameworks);

	public bool Any (bool includeFrameworks) => DirectReferences.Length > 0 || Transitives.Length > 0 || includeFrameworks && Frameworks.Length > 0;

	/// <summary>Nothing new is asked for: the main packages are all there (the user fetched them before), so only their dependencies and reference packs are missing.</summary>
	public bool CanRestoreWithoutAsking () => DirectReferences.All (d => d.IsDownloaded);

	/// <summary>The same packages are missing (compared by ID).</summary>
	public bool IsSimilarTo (MissingNuGets other) =>
		Ids (DirectReferences.Select (d => d.MainPackageRef.ID)).SetEquals (other.DirectReferences.Select (d => d.MainPackageRef.ID))
		&& Ids (Transitives.Select (t => t.Id)).SetEquals (other.Transitives.Select (t => t.Id));

	static HashSet<string> Ids (IEnumerable<string> ids) => new (ids, StringComparer.OrdinalIgnoreCase);
}

/// <summary>What the prompt for missing packages shows and installs: who needs them, what is missing, for which .NET versions.</summary>
public class NuGetPromptInfo
{
	public readonly string EntityName;
	public readonly MissingNuGets Missing;
	public readonly bool CheckFrameworkReferenceAssembliesToo;
	public readonly string[] RuntimeVersions;

	public NuGetPromptInfo (string entityName, MissingNuGets missing, bool checkFrameworkReferenceAssembliesToo, string[] runtimeVersions = null) =>
		(EntityName, Missing, CheckFrameworkReferenceAssembliesToo, RuntimeVersions) = (entityName, missing, checkFrameworkReferenceAssembliesToo, runtimeVersions);

	/// <summary>What the query's NuGet references need for its .NET version, before it compiles.</summary>
	public static NuGetPromptInfo ForQuery (QueryCore query)
	{
		string[] runtimes = [query.FrameworkResolver.MajorMinorString];
		var name = query.FilePath == null ? "This query" : Path.GetFileNameWithoutExtension (query.FilePath);
		return new NuGetPromptInfo (name, NuGetServices.GetMissingNuGets (query.NuGetReferences, runtimes, true), true, runtimes);
	}
}
