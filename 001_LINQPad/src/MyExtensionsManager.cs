namespace LINQPad;

/// <summary>
/// The 'My Extensions' query: a program whose types every query can use (unless it disables them).
/// It lives in the plug-ins folder that Settings → Folders sets (else its default), or where LINQPAD_MYEXTENSIONS points.
/// </summary>
public static class MyExtensionsManager
{
	static string _queryFilePath;

	/// <summary>The path of the My Extensions query file (which needn't exist).</summary>
	public static string QueryFilePath
	{
		get => _queryFilePath ?? (Environment.GetEnvironmentVariable ("LINQPAD_MYEXTENSIONS") is { Length: > 0 } env ? Path.GetFullPath (env)
			: Path.Combine (!string.IsNullOrWhiteSpace (LocalUserOptions.Instance.PluginsFolder) ? LocalUserOptions.Instance.PluginsFolder : LocalUserOptions.GetDefaultPluginsFolder (), "MyExtensions.linq"));
		set => _queryFilePath = value == null ? null : Path.GetFullPath (value);
	}

	/// <summary>
	/// Makes the My Extensions query file when there's none (as on a new installation), in its plainest form: a C# program
	/// with an empty Main, beside which go the extensions. Gives its path.
	/// </summary>
	public static string CreateIfMissing ()
	{
		if (!File.Exists (QueryFilePath))
		{
			Directory.CreateDirectory (Path.GetDirectoryName (QueryFilePath));
			var query = new QueryCore { QueryKind = ScriptLanguage.Program };
			query.SetSource ("void Main()\r\n{\r\n}\r\n", false);
			query.SaveAs (QueryFilePath);
		}
		return QueryFilePath;
	}

	/// <summary>True when there's no My Extensions file, or it has no code beyond an empty Main.</summary>
	public static bool IsEmpty
	{
		get
		{
			if (!File.Exists (QueryFilePath)) return true;
			var q = new QueryCore { IsLinqReference = true };
			q.Open (QueryFilePath, readOnly: true, reset: false, virtualPath: null, sanitizer: null);
			var code = System.Text.RegularExpressions.Regex.Replace (q.Source, @"//.*|/\*[\s\S]*?\*/|\s+", "");
			return code.Length == 0 || code == "voidMain(){}";
		}
	}

	/// <summary>
	/// The references (full paths) and NuGet packages of the My Extensions query, which a shared query carries so that it
	/// can use My Extensions (none without a My Extensions file).
	/// </summary>
	public static (string[] extensionPaths, NuGetPackageRef[] packages) GetReferencesAndPackages ()
	{
		if (!File.Exists (QueryFilePath)) return ([], []);
		var q = new QueryCore { IsLinqReference = true };
		q.Open (QueryFilePath, readOnly: true, reset: false, virtualPath: null, sanitizer: null);
		return (q.AdditionalReferences.Select (r => Path.GetFullPath (r, Path.GetDirectoryName (QueryFilePath))).ToArray (), q.NuGetReferences);
	}

	/// <summary>True when path is the My Extensions query file (or its compiled assembly).</summary>
	public static bool IsMyExtensions (string path)
	{
		if (string.IsNullOrEmpty (path)) return false;
		var full = Util.Try (() => Path.GetFullPath (path), path);
		return full.Equals (QueryFilePath, StringComparison.OrdinalIgnoreCase)
			|| Path.GetFileNameWithoutExtension (full).Equals ("MyExtensions", StringComparison.OrdinalIgnoreCase)
				&& Path.GetExtension (full).Equals (".dll", StringComparison.OrdinalIgnoreCase);
	}
}
