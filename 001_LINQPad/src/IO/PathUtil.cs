namespace LINQPad.IO;

/// <summary>Paths in query files.</summary>
public static class PathUtil
{
	/// <summary>
	/// Replaces a well-known folder at the start of a path with its token (e.g. &lt;RuntimeDirectory&gt;,
	/// &lt;MyDocuments&gt;), so that the path works on other machines; a path under none of them comes back unchanged.
	/// </summary>
	public static string EncodeFolder (string path)
	{
		if (string.IsNullOrEmpty (path)) return path;
		foreach (var (token, folder) in Folders())
		{
			if (string.IsNullOrEmpty (folder)) continue;
			var f = folder.TrimEnd (Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			if (path.StartsWith (f, GlobalConstants.IsUnix ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
				return "<" + token + ">" + Path.DirectorySeparatorChar + path.Substring (f.Length);
		}
		return path;
	}

	/// <summary>The reverse of <see cref="EncodeFolder"/>.</summary>
	public static string DecodeFolder (string path)
	{
		if (string.IsNullOrEmpty (path) || !path.StartsWith ("<")) return path;
		foreach (var (token, folder) in Folders())
			if (path.StartsWith ("<" + token + ">", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty (folder))
				return folder.TrimEnd (Path.DirectorySeparatorChar) + path.Substring (token.Length + 2);
		return path;
	}

	// The most specific folders come first, since some lie inside others.
	static IEnumerable<(string token, string folder)> Folders () =>
	[
		("RuntimeDirectory", System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory()),
		("ProgramFilesX86", GlobalConstants.IsUnix ? null : Environment.GetFolderPath (Environment.SpecialFolder.ProgramFilesX86)),
		("ProgramFiles", GlobalConstants.IsUnix ? null : Environment.GetFolderPath (Environment.SpecialFolder.ProgramFiles)),
		("LocalApplicationData", Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData)),
		("ApplicationData", Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData)),
		("CommonApplicationData", Environment.GetFolderPath (Environment.SpecialFolder.CommonApplicationData)),
		("MyDocuments", GlobalConstants.IsUnix ? null : Environment.GetFolderPath (Environment.SpecialFolder.MyDocuments)),
	];
}
