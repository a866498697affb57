namespace LINQPad;

internal static class PathSecurity
{
	/// <summary>True when the path is the folder or lies under it (after resolving "..", case-insensitive on Windows).</summary>
	public static bool IsUnderFolder (string path, string folder)
	{
		if (string.IsNullOrEmpty (path) || string.IsNullOrEmpty (folder)) return false;
		var comparison = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
		var p = Path.TrimEndingDirectorySeparator (Path.GetFullPath (path));
		var f = Path.TrimEndingDirectorySeparator (Path.GetFullPath (folder));
		return p.Equals (f, comparison) || p.StartsWith (f + Path.DirectorySeparatorChar, comparison);
	}
}
