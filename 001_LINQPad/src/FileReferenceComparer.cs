namespace LINQPad;

/// <summary>
/// Compares assembly reference paths: the same full path (without case on Windows), or the same file
/// name when either side is a bare file name.
/// </summary>
public class FileReferenceComparer : IEqualityComparer<string>
{
	public static readonly FileReferenceComparer Instance = new ();

	static StringComparison Comparison => GlobalConstants.IsUnix ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

	static string Normalize (string path) => Path.IsPathRooted (path) ? Util.Try (() => Path.GetFullPath (path), path) : path;

	public bool Equals (string x, string y)
	{
		if (x == null || y == null) return x == y;
		bool bareX = Path.GetFileName (x) == x, bareY = Path.GetFileName (y) == y;
		if (bareX || bareY)
			return string.Equals (Path.GetFileName (x), Path.GetFileName (y), StringComparison.OrdinalIgnoreCase);
		return string.Equals (Normalize (x), Normalize (y), Comparison);
	}

	// The hash is of the file name only, so that a bare name and a full path can compare equal.
	public int GetHashCode (string obj) => obj == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode (Path.GetFileName (obj));
}
