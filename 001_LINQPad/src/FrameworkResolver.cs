using System.Runtime.InteropServices;

namespace LINQPad;

/// <summary>
/// Finds a .NET version's reference assemblies (the SDK's packs/Microsoft.NETCore.App.Ref folder) and
/// their XML documentation. Without a ref pack, the running runtime's own assemblies stand in.
/// </summary>
public class FrameworkResolver
{
	static readonly Dictionary<string, FrameworkResolver> _cache = new ();
	static FrameworkResolver _running;

	/// <summary>The .NET version as major.minor, e.g. "10.0".</summary>
	public readonly string MajorMinorString;
	/// <summary>The folder holding System.Runtime.dll and the other reference assemblies, or null if there's no ref pack.</summary>
	public readonly string ReferenceAssemblyCoreFolder;
	/// <summary>The folder of the runtime's implementation assemblies (of the running runtime for the running version).</summary>
	public readonly string RuntimeFolder;

	public static FrameworkResolver Running => _running ??= GetBest (Environment.Version.Major + "." + Environment.Version.Minor);

	/// <summary>The framework that new scripts use: the one the program runs on.</summary>
	public static FrameworkResolver Default => Running;

	/// <summary>The full version of the runtime (its folder's name, e.g. 10.0.12), and as a Version.</summary>
	public string NetCoreVersion => Path.GetFileName (RuntimeFolder);
	public Version ParsedNetCoreVersion => Version.TryParse (NetCoreVersion.Split ('-')[0], out var v) ? v : Version.Parse (MajorMinorString);
	/// <summary>The version of the reference assemblies (their pack's folder name), or null without a ref pack.</summary>
	public string ReferenceAssemblyCoreVersion => ReferenceAssemblyCoreFolder == null ? null : Path.GetFileName (Path.GetDirectoryName (Path.GetDirectoryName (ReferenceAssemblyCoreFolder)));

	/// <summary>The best match for a major.minor version: the same version if it's installed, else the running one.</summary>
	public static FrameworkResolver GetBest (string majorMinor)
	{
		majorMinor ??= Environment.Version.Major + "." + Environment.Version.Minor;
		lock (_cache)
		{
			// A version without reference assemblies is looked up again (its ref pack may have been restored since).
			if (!_cache.TryGetValue (majorMinor, out var fr) || fr.ReferenceAssemblyCoreFolder == null)
				_cache[majorMinor] = fr = new FrameworkResolver (majorMinor);
			return fr;
		}
	}

	FrameworkResolver (string majorMinor)
	{
		MajorMinorString = majorMinor;
		RuntimeFolder = RuntimeEnvironment.GetRuntimeDirectory().TrimEnd (Path.DirectorySeparatorChar);
		// <dotnet>/shared/Microsoft.NETCore.App/<version>  ->  <dotnet>/packs/Microsoft.NETCore.App.Ref/<version>/ref/net<major.minor>
		var dotnetRoot = Path.GetDirectoryName (Path.GetDirectoryName (Path.GetDirectoryName (RuntimeFolder)));
		// Else a ref pack restored into the NuGet package folder (<packages>/microsoft.netcore.app.ref/<version>/ref/net<major.minor>).
		ReferenceAssemblyCoreFolder = FindRefFolder (Path.Combine (dotnetRoot ?? "", "packs", RefPackID))
			?? FindRefFolder (Path.Combine (ReferenceSet.LocalPackagesRoot, RefPackID.ToLowerInvariant()));

		string FindRefFolder (string packs) => !Directory.Exists (packs) ? null : new DirectoryInfo (packs).GetDirectories (majorMinor + ".*")
			.OrderByDescending (d => Version.TryParse (d.Name.Split ('-')[0], out var v) ? v : new Version())
			.Select (d => Path.Combine (d.FullName, "ref", "net" + majorMinor))
			.FirstOrDefault (Directory.Exists);
	}

	/// <summary>The package of a .NET version's reference assemblies.</summary>
	public const string RefPackID = "Microsoft.NETCore.App.Ref";

	/// <summary>The reference assemblies to compile against (the runtime's own assemblies when there's no ref pack).</summary>
	public string[] GetReferenceAssemblies ()
	{
		if (ReferenceAssemblyCoreFolder != null)
			return Directory.GetFiles (ReferenceAssemblyCoreFolder, "*.dll");
		// The runtime folder also holds native and private assemblies: keep the managed System.* / Microsoft.* / netstandard / mscorlib ones.
		return Directory.GetFiles (RuntimeFolder, "*.dll")
			.Where (f => Path.GetFileName (f) is var n && (n.StartsWith ("System.") || n.StartsWith ("Microsoft.") || n is "netstandard.dll" or "mscorlib.dll"))
			.Where (f => !Path.GetFileName (f).StartsWith ("System.Private.") && !Path.GetFileName (f).StartsWith ("Microsoft.DiaSymReader"))
			.ToArray();
	}

	/// <summary>
	/// The XML documentation of an assembly: beside it, or for an assembly of the runtime, in the
	/// reference-assembly folder. Null if there's none.
	/// </summary>
	public string FindDocumentationFile (string dllPath)
	{
		if (string.IsNullOrEmpty (dllPath)) return null;
		var beside = Path.ChangeExtension (dllPath, ".xml");
		if (File.Exists (beside)) return beside;
		if (ReferenceAssemblyCoreFolder == null) return null;
		var inRefPack = Path.Combine (ReferenceAssemblyCoreFolder, Path.GetFileNameWithoutExtension (dllPath) + ".xml");
		return File.Exists (inRefPack) ? inRefPack : null;
	}
}
