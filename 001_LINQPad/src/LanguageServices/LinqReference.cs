using System.Text.RegularExpressions;

namespace LINQPad.LanguageServices;

/// <summary>
/// Another query brought into a query by #load: the code to inject into the host's Main, the code
/// to compile beside it, the imports it needs, and which hook methods it defines.
/// </summary>
public class LinqReference
{
	/// <summary>Code that runs at the start of the host query's Main (a statements script's statements).</summary>
	public string SourceToInject { get; init; }
	/// <summary>Code compiled as its own file beside the host query (types, and a program's members in partial class UserQuery).</summary>
	public string SourceToExternalize { get; init; }
	/// <summary>The using directives of the script, for the host's file.</summary>
	public string ImportsToInject { get; init; }
	public string FilePath { get; init; }
	public QueryCore Query { get; init; }
	/// <summary>The script's #LINQPad optimize+/- setting, or null if it has none.</summary>
	public bool? Optimize { get; init; }
	public bool CheckOverflow { get; init; }
	public HookMethods HookMethods { get; init; }

	/// <summary>A #load directive: the path as written (which may hold wildcards).</summary>
	public record LoadDirective (string Path, int Line);

	/// <summary>One query that a #load directive names (or the error that stopped it).</summary>
	public record ResolvedLoad (string FilePath, QueryCore Query, string Error, int Index);

	static readonly Regex _loadRegex = new (@"^\s*#load\s+""(?<path>[^""]*)""\s*(//.*)?$", RegexOptions.Compiled);

	/// <summary>Parses a line of the form  #load "path"  (with an optional trailing comment); null if it isn't one.</summary>
	public static LoadDirective ParseLoadDirectiveLine (string line) => ParseLoadDirectiveLine (line, -1);

	public static LoadDirective ParseLoadDirectiveLine (string line, int lineNumber)
	{
		if (line == null) return null;
		var m = _loadRegex.Match (line.TrimEnd ('\r'));
		return m.Success && m.Groups["path"].Value.Trim().Length > 0 ? new LoadDirective (m.Groups["path"].Value.Trim(), lineNumber) : null;
	}

	/// <summary>
	/// Resolves a #load path against the folder of the query (virtualPath), expanding wildcards in the
	/// file name (and "**" for all sub-folders). Each match is opened as a query.
	/// </summary>
	public static IEnumerable<ResolvedLoad> ResolveWithWildcard (LoadDirective directive, string virtualPath, int index)
	{
		string path = Environment.ExpandEnvironmentVariables (directive.Path.Replace ('\\', Path.DirectorySeparatorChar).Replace ('/', Path.DirectorySeparatorChar));
		string baseFolder = string.IsNullOrEmpty (virtualPath) ? Environment.CurrentDirectory
			: Directory.Exists (virtualPath) ? virtualPath : Path.GetDirectoryName (virtualPath);
		if (!Path.IsPathRooted (path)) path = Path.Combine (baseFolder ?? "", path);

		string[] files;
		string fileName = Path.GetFileName (path);
		if (fileName.IndexOfAny (['*', '?']) >= 0 || path.Contains ("**"))
		{
			string folder = Path.GetDirectoryName (path);
			bool recurse = folder.EndsWith (Path.DirectorySeparatorChar + "**") || folder == "**";
			if (recurse) folder = Path.GetDirectoryName (folder);
			if (!Directory.Exists (folder))
			{
				yield return new ResolvedLoad (null, null, $"Folder '{folder}' does not exist.", index);
				yield break;
			}
			files = Directory.GetFiles (folder, fileName, recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
				.OrderBy (f => f, StringComparer.OrdinalIgnoreCase).ToArray();
			if (files.Length == 0)
			{
				yield return new ResolvedLoad (null, null, $"No files match '{directive.Path}'.", index);
				yield break;
			}
		}
		else
			files = [path];

		foreach (var file in files)
		{
			if (!File.Exists (file))
			{
				yield return new ResolvedLoad (file, null, $"File '{file}' does not exist.", index);
				continue;
			}
			QueryCore query = new QueryCore { IsLinqReference = true };
			string error = null;
			try
			{
				query.Open (file, readOnly: true, reset: false, virtualPath: null, sanitizer: null);
			}
			catch (Exception ex)
			{
				error = ex.Message;
				query = null;
			}
			if (query != null && !query.QueryKind.IsCSharp())
			{
				error = "Only C# scripts can be #load-ed into a C# query.";
				query = null;
			}
			yield return new ResolvedLoad (file, query, error, index);
		}
	}
}

/// <summary>
/// The hook methods that a #load-ed script defines (renamed with the query index, e.g. OnInit2).
/// </summary>
public record HookMethods (int QueryIndex, bool OnInit, bool OnStart, bool OnFinish, bool OnRecycle, bool Hijack, bool ToDump);
