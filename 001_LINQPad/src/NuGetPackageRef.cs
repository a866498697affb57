using NuGet.Versioning;

namespace LINQPad;

/// <summary>
/// A query's reference to a NuGet package: its ID, whether prerelease versions may be taken, and the
/// version (null for the latest).
/// </summary>
public class NuGetPackageRef : IEquatable<NuGetPackageRef>
{
	public readonly string ID;
	public readonly bool AllowPrerelease;
	public readonly NuGetVersion Version;

	public NuGetPackageRef (string id, bool allowPrerelease = false, NuGetVersion version = null)
	{
		ID = id;
		AllowPrerelease = allowPrerelease;
		Version = version;
	}

	/// <summary>
	/// Joins two lists of packages, one entry per ID (compared without case): the first list's entry
	/// wins, except that a versioned entry in the second replaces an unversioned one.
	/// </summary>
	public static IEnumerable<NuGetPackageRef> Combine (IEnumerable<NuGetPackageRef> a, IEnumerable<NuGetPackageRef> b)
	{
		var result = new List<NuGetPackageRef> (a ?? []);
		foreach (var p in b ?? [])
		{
			int i = result.FindIndex (r => r.ID.Equals (p.ID, StringComparison.OrdinalIgnoreCase));
			if (i < 0) result.Add (p);
			else if (result[i].Version == null && p.Version != null) result[i] = p;
		}
		return result;
	}

	public bool Equals (NuGetPackageRef other) => other is not null && string.Equals (ID, other.ID, StringComparison.OrdinalIgnoreCase)
		&& AllowPrerelease == other.AllowPrerelease && Equals (Version, other.Version);

	public override bool Equals (object obj) => Equals (obj as NuGetPackageRef);
	public override int GetHashCode () => StringComparer.OrdinalIgnoreCase.GetHashCode (ID ?? "");
	public override string ToString () => ID + (Version == null ? "" : " " + Version);
}
