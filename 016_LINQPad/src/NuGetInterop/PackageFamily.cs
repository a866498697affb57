using NuGet.Frameworks;
using NuGet.Protocol.Core.Types;

namespace LINQPad.NuGetInterop;

/// <summary>A package that a query or the user references, with its dependencies.</summary>
public class PackageFamily : IEquatable<PackageFamily>
{
	public readonly NuGetPackageRef MainPackageRef;

	PackageFamily (NuGetPackageRef mainPackageRef) => MainPackageRef = mainPackageRef;

	public static PackageFamily Get (NuGetPackageRef mainPackageRef) => new (mainPackageRef);

	/// <summary>The main package is in the package cache (its dependencies may not be).</summary>
	public bool IsDownloaded => NuGetServices.FindLocalVersion (MainPackageRef.ID, NuGetServices.GetRange (MainPackageRef), MainPackageRef.AllowPrerelease) != null;

	/// <summary>
	/// Downloads the main package and, with includeDependencies, its dependencies for the framework into the
	/// package cache. A new install takes the referenced version, else the latest; a restore takes the
	/// referenced version, else the one in the cache, else the latest. Sources: the client's when null.
	/// </summary>
	public Task<NuGetDownloadResult> InstallAsync (NuGetClient client, NuGetFramework framework, bool isRestore, bool includeDependencies, string[] sources,
		SourceCacheContext cacheContext, CancellationToken cancelToken, Action<string> progress) =>
		client.InstallAsync (this, framework, isRestore, includeDependencies, sources, cacheContext, cancelToken, progress);

	public bool Equals (PackageFamily other) => other is not null && MainPackageRef.Equals (other.MainPackageRef);
	public override bool Equals (object obj) => Equals (obj as PackageFamily);
	public override int GetHashCode () => MainPackageRef.GetHashCode();
	public override string ToString () => MainPackageRef.ToString();
}
