/*
 * Resolves managed and native assemblies on demand for an AssemblyLoadContext. ResolveAssembly
 * tries several sources in order: an assembly already loaded in the context, a just-in-time
 * materialized folder, opt-in preview Roslyn assemblies from an installed SDK, and embedded
 * deflated copies. Embedded copies are weighed against the framework copy from the trusted
 * platform list. Configure must run first unless this code itself lives in LINQPad.Runtime. The
 * preview map and the embedded-assembly name set are built lazily on first use and then shared by
 * every later call. ResolveUnmanaged finds native libraries beside the runtime on macOS and
 * otherwise extracts embedded copies into a per-user folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Runtime.Versioning;

using LINQPad.Reflection;

#nullable disable

namespace LINQPad.Loader;

internal static class RuntimeAssemblyResolver
{
	/// <summary>
	/// Major.minor of the SDK searched for preview assemblies; preview files whose target framework
	/// contains this version are rejected.
	/// </summary>
	public const string RoslynPreviewSdkMajorMinor = "11.0";
	/// <summary>
	/// Base name of the opt-in file in the user data folder; preview is enabled only when that
	/// file's trimmed text equals "True", ignoring case.
	/// </summary>
	public const string RoslynDotNet11PreviewFeaturesKey = "UseRoslynDotNet11PreviewFeatures";

	/// <summary>
	/// Maps file name without extension to full path, case-insensitively; filled on the first
	/// ResolveAssembly call that gets past the earlier returns, and empty when preview is off or
	/// unavailable.
	/// </summary>
	static Dictionary<string, string> _roslynAssembliesForPreview;

	public static readonly int CompilationServicesMajorFxVersion = 8;

	public static readonly bool RoslynPreviewSdkPossible = true;

	/// <summary>
	/// When false, ResolveAssembly loads the framework copy directly without reading its
	/// references.
	/// </summary>
	public static bool CheckTransitives = true;

	static readonly string[] NonNuGetLINQPadDependencies =  [ "APS.DataGrid.Contrib.Wpf.dll", "APS.Grids.Wpf.dll", "APS.Editors.Wpf.dll", "APS.Shared.Wpf.dll", "APS.SyntaxEditor.Wpf.dll", "APS.Text.Wpf.dll", "ClrDebug.dll", "Hyperlinq.dll", "LINQPad.Debugger.dll", "LINQPad.Runtime.UI.dll", "LINQPad.Runtime.Compilation.dll", "LINQPad.Runtime.Copilot.dll", "LINQPad.Windows.Forms.DataVisualization.dll", "LINQPad.SqlParser.dll", "LINQPad.SqlParser.Generated.dll", "Microsoft.DiaSymReader.PortablePdb.dll", "NRefactory.dll", "Resources.dll" ];
	internal static readonly HashSet<string> NonNuGetLINQPadDependenciesSet = new HashSet<string>(NonNuGetLINQPadDependencies, StringComparer.OrdinalIgnoreCase);

	const bool LoadAllAssembliesHere = false;

	static Assembly _linqPadRuntimeAssembly, _linqpadGuiAssembly;

	/// <summary>The load context that hosts the runtime (set by HostLoadContext).</summary>
	public static AssemblyLoadContext RuntimeLoadContext { get; set; }
	static HashSet<string> _runtimeAssemblies;

	/// <summary>
	/// A null GUI assembly keeps any earlier value, so a later call that passes only the runtime
	/// assembly does not clear it; the runtime assembly is always replaced.
	/// </summary>
	public static void Configure(Assembly linqPadRuntimeAssembly, Assembly linqpadGuiAssembly = null)
	{
		_linqPadRuntimeAssembly = linqPadRuntimeAssembly;
		_linqpadGuiAssembly = linqpadGuiAssembly ?? _linqpadGuiAssembly;
	}

	/// <summary>
	/// Unconfigured, it falls back to this class's own assembly only when that assembly's simple
	/// name is LINQPad.Runtime, and throws otherwise; the result is cached in the field.
	/// </summary>
	public static Assembly LINQPadRuntimeAssembly => _linqPadRuntimeAssembly ??=
		!typeof(RuntimeAssemblyResolver).Assembly.GetName().Name.EqualsNoCaseOrdinal("LINQPad.Runtime") ? throw new InvalidOperationException("RuntimeAssemblyResolver is unconfigured") :
		typeof(RuntimeAssemblyResolver).Assembly;

	public static Assembly LINQPadGuiAssembly => _linqpadGuiAssembly;

	static string LINQPadRuntimePath => LINQPadRuntimeAssembly?.Location;

	/// <summary>
	/// Supported only on macOS, where it looks under runtimes/osx-arm64/native beside the runtime
	/// assembly; elsewhere it throws whatever the flag says.
	/// </summary>
	public static string GetLINQPadProfilerPath(bool throwIfNotFound)
	{
		var dir = new DirectoryInfo(Path.GetDirectoryName(LINQPadRuntimePath));

		if (!GlobalConstants.IsMac)
			throw new NotImplementedException("NativeProfiler Windows");

		string profilerPath = Path.Combine(dir.FullName, "runtimes/osx-arm64/native/LINQPad.Profiler.dylib");
		if (File.Exists(profilerPath))
			return profilerPath;

		if (throwIfNotFound) throw new InvalidOperationException("RuntimeAssemblyResolver [release] Unable to locate LINQPad.Profiler native library");
		return null;
	}


	/// <summary>
	/// Returns the assembly for simpleName, or null to decline. The version appears only in log
	/// text, and the order of the checks below decides which copy wins.
	/// </summary>
	internal static Assembly ResolveAssembly (System.Runtime.Loader.AssemblyLoadContext alc, string simpleName, Version version)
	{
		simpleName.ToLowerInvariant();

		// Satellite resource assemblies are never resolved here.
		if (simpleName.EndsWith(".resources", StringComparison.OrdinalIgnoreCase))
			return null;

		if (simpleName.EqualsNoCaseOrdinal("LINQPad.Runtime"))
			return LINQPadRuntimeAssembly;

		var al = $"{simpleName} {version}";

		AssemblyLog.Log(al + " - resolving");

		// If the assembly is already loaded in the ALC, just share it
		if (alc.Assemblies.FirstOrDefault(a => a.GetName().Name.EqualsNoCaseOrdinal(simpleName)) is { } existingAssembly)
			return existingAssembly;

		// On .NET 8 or later, F# assemblies go to the default context, so every later load in this
		// method uses Default instead of the context passed in.
		if (simpleName.StartsWithOrdinal("FSharp.", true))
		{
			if (Environment.Version.Major < 8)
				AssemblyLog.Log(al + " F# assembly - cannot use default ALC");
			else
			{
				AssemblyLog.Log(al + " F# assembly - using default ALC");
				alc = System.Runtime.Loader.AssemblyLoadContext.Default;
			}
		}

		// The trusted-platform path is dropped when the file is absent, so later steps treat the
		// assembly as having no framework copy.
		TPA.Fx.TryGetValue(simpleName, out var fxPath);
		if (fxPath is not null && !File.Exists(fxPath))
			fxPath = null;

		// A valid materialized folder ends the search at once; a non-null but invalid one is
		// filled from the embedded bytes further down.
		var materializer = InternalAssemblyExtractor.GetJustInTimeMaterializedFolder(simpleName);
		if (materializer?.IsValid == true)
			return alc.LoadFromAssemblyPath(materializer.MaterializedPath);

		if (_roslynAssembliesForPreview is null)
		{
			_roslynAssembliesForPreview = GetRoslynAssembliesForPreview(RoslynPreviewSdkMajorMinor).ToDictionary(Path.GetFileNameWithoutExtension, StringComparer.OrdinalIgnoreCase);
		}

		// Return preview assemblies
		if (_roslynAssembliesForPreview.TryGetValue(simpleName, out var path))
		{
			var versionText = GetInternalAssemblyVersion();
			if (versionText is null || !Version.TryParse(versionText, out var sdkVersion) || sdkVersion <= GetFileVersion(path))
				return alc.LoadFromAssemblyPath(path);
		}

		// Return internal assemblies
		var deflated = InternalAssemblyExtractor.DeflateAssembly(simpleName, true);
		// No embedded copy exists, so the request is declined.
		if (deflated is null)
		{
			AssemblyLog.Log(al + " Assembly not in runtime lookup");
			return null;
		}
		if (materializer != null)
		{
			materializer.Save(deflated);
			return alc.LoadFromAssemblyPath(materializer.MaterializedPath);
		}

		var stream = new MemoryStream(deflated);

	#pragma warning disable IL3000
		// With no framework copy to compare, the embedded bytes are loaded from memory.
		if (fxPath is null)
		{
			AssemblyLog.Log("Resolved " + al + " [No FxPath]");
			return alc.LoadFromStream(stream);
		}
	#pragma warning restore IL3000

		// Load embedded assembly when it is newer than the framework version
		var internalVersionText = GetInternalAssemblyVersion();
		Version fxVersion = null;

		if (!string.IsNullOrEmpty(internalVersionText) && Version.TryParse(internalVersionText, out var internalVersion))
		{
			if (internalVersion > (fxVersion = GetFileVersion(fxPath)))
			{
				AssemblyLog.Log($"Resolved {al} {GetEmbedVersion()} ***EMBEDDED VERSION WINS***");
				stream.Position = 0;
				return alc.LoadFromStream(stream);
			}
		}

		string GetInternalAssemblyVersion()
		{
			return !GlobalConstants.IsXPF ?
				InternalAssemblyExtractor.GetInternalAssemblyVersionWPF(simpleName) :
				InternalAssemblyExtractor.GetInternalAssemblyVersionXPF(simpleName);
		}

		// Builds text only when logging is on; fxVersion stays null if the embedded version never
		// parsed.
		string GetEmbedVersion() => AssemblyLog.EnableLogging ? $"InternalVersion={internalVersionText}; FxVersion={fxVersion}" : "";

		// Skips the reference check and loads the framework copy into the current context.
		if (!CheckTransitives || simpleName.EqualsNoCaseOrdinal("System.Reflection.Metadata"))
		{
			return AssemblyLog.Log(() =>
			{
				return Profiler.LoadFromAssemblyPathProfiled(alc, fxPath);
			}, $"Resolved {al} to {fxPath} ***FX WINS*** (own ALC)");
		}

		// Framework references that are also embedded runtime assemblies. The query is lazy and
		// runs again when logging lists it.
		var transitives = GetTransitives(fxPath).Where(IsLINQPadRuntimeAssembly);

		// Use the FX version if no transitives can be found, in order to avoid private LINQPad.Runtime resolving, which is bad
		if (!transitives.Any())
		{
			// The delegate returns null, so the handler declines and the framework copy is not
			// loaded here.
			return AssemblyLog.Log<Assembly>(() =>
			{
				return null;
			}, $"Resolved {al} to {fxPath} ***FX WINS*** - no transitives found, default ALC");
		}

		if (AssemblyLog.EnableLogging)
			AssemblyLog.Log($"Resolved {al} to {fxPath} ***FX WINS***\r\n   Transitives: {string.Join("; ", transitives.Select(t => t.Name + " " + t.Version?.ToString()))}");

		// Reached only when at least one framework reference is an embedded runtime assembly; the
		// framework copy is loaded into this context.
		return Profiler.LoadFromAssemblyPathProfiled(alc, fxPath);
	}

	static AssemblyName[] GetTransitives(string path) => FastAssemblyReader.GetReferences(path);

	static Version GetFileVersion(string path)
	{
		var info = FileVersionInfo.GetVersionInfo(path);
		return Version.TryParse(info.FileVersion, out var v) ? v : new Version(0, 0, 0, 0);
	}

	/// <summary>
	/// The platform extension is stripped first (.so or .dylib on Unix, .dll elsewhere), so
	/// "foo.dylib" becomes "foo". Returns 0 when the library cannot be found.
	/// </summary>
	public static nint ResolveUnmanaged(string name)
	{
		if (GlobalConstants.IsUnix && (name.EndsWithOrdinal(".so", true) || name.EndsWithOrdinal(".dylib", true)) ||
			!GlobalConstants.IsUnix && name.EndsWithOrdinal(".dll", true))
			name = Path.GetFileNameWithoutExtension(name);

		if (name.EqualsNoCaseOrdinal("LINQPad.Profiler"))
			return NativeLibrary.Load(GetLINQPadProfilerPath(throwIfNotFound: true));

		AssemblyLog.Log("Resolving native: " + name);
		// The file name gets .dylib on macOS and .dll on every other platform.
		var realName = name + (GlobalConstants.IsMac ? ".dylib" : ".dll");

		// On macOS the osx-arm64 folder is probed first, then osx.
		if (GlobalConstants.IsMac)
		{
			var asmPath = Path.GetDirectoryName(LINQPadRuntimeAssembly.Location);
			var fileName = Path.Combine(asmPath, "runtimes", "osx-arm64", "native", realName);
			if (fileName is not null && !File.Exists(fileName))
			{
				fileName = Path.Combine(asmPath, "runtimes", "osx", "native", realName);
				if (!File.Exists(fileName))
				{
					AssemblyLog.Log("Native: " + name + " does not exist in probed locations on " + asmPath);
					return 0;
				}
				AssemblyLog.Log("Resolved native: " + name + " " + fileName);
				return NativeLibrary.Load(fileName);
			}
			AssemblyLog.Log("Resolved native: " + name + " " + fileName);
			return NativeLibrary.Load(fileName);
		}

		// Other platforms cache the library in a per-user versioned folder named by OS plus
		// processor suffix, such as "win" plus the suffix. The embedded resource name uses the
		// same parts with a hyphen.
		var outputDir = Path.Combine(SpecialFolders.LocalUserVersioned, (GlobalConstants.IsMac ? "osx" : GlobalConstants.IsUnix ? "linux" : "win") + Processor.Running.Suffix);
		var localFile = Path.Combine(outputDir, realName);
		if (!File.Exists(localFile))
		{
			var suffix = Processor.Running.Suffix;
			var deflated = InternalAssemblyExtractor.DeflateAssembly(name + (GlobalConstants.IsMac ? "-osx" : GlobalConstants.IsUnix ? "-linux" : "-win") + suffix, true);
			// No embedded copy exists, so 0 is returned.
			if (deflated == null) return 0;

			if (!Directory.Exists(outputDir))
				Directory.CreateDirectory(outputDir);
			// Written under a temporary name and moved into place, so no partly written file is seen.
			var tempPath = localFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
			File.WriteAllBytes(tempPath, deflated);
			try
			{
				File.Move(tempPath, localFile);
			}
			catch (IOException) when (File.Exists(localFile))
			{
				// Another process placed the file first; its copy is complete and is used.
				File.Delete(tempPath);
			}
		}
		AssemblyLog.Log("Resolved native: " + name + " " + localFile);
		return NativeLibrary.Load(localFile);
	}

	/// <summary>
	/// Built once from the runtime assembly's resources, then reused.
	/// </summary>
	static HashSet<string> RuntimeAssemblies => _runtimeAssemblies ??= GetRuntimeAssemblies();

	static bool IsLINQPadRuntimeAssembly(AssemblyName name) => RuntimeAssemblies.Contains(name.Name);

	/// <summary>
	/// Strips the prefix and the last four characters from matching resource names, so
	/// "LINQPad.assemblies_2.Foo.Bar.dll" gives "Foo.Bar". The length test skips names with nothing
	/// between prefix and suffix.
	/// </summary>
	static HashSet<string> GetRuntimeAssemblies() =>
		LINQPadRuntimeAssembly.GetManifestResourceNames()
			.Where(n => n.StartsWith("LINQPad.assemblies_2.", StringComparison.OrdinalIgnoreCase) && n.Length > "LINQPad.assemblies_2.".Length + ".dll".Length)
			.Select(n => n[("LINQPad.assemblies_2.".Length) .. ^".dll".Length])
			.ToHashSet(StringComparer.OrdinalIgnoreCase);

	static bool RoslynPreviewSdkEnabled()
	{
		var settingsPath = Path.Combine(SpecialFolders.UserDataLINQPad, RoslynDotNet11PreviewFeaturesKey + ".txt");
		return File.Exists(settingsPath) && File.ReadAllText(settingsPath).Trim().EqualsNoCaseOrdinal("True");
	}

	/// <summary>
	/// Each failed check logs a reason and returns an empty array, and so does any exception, so
	/// callers get either the full path list or nothing.
	/// </summary>
	public static string[] GetRoslynAssembliesForPreview( string sdkMajorMinor)
	{
		if (!RoslynPreviewSdkPossible)
			return [ ];

		// Returns nothing until Configure has supplied a GUI assembly.
		if (LINQPadGuiAssembly is null)
			return [ ];

		try
		{
			if (!RoslynPreviewSdkEnabled())
				return [ ];

			if (Environment.Version.Major < 10)
			{
				LogCore.Write("Unable to activate Roslyn SDK Preview: the host must be running .NET 10 or later.", null);
				return [ ];
			}

			// Walks up from the runtime directory to the first folder named dotnet, for example
			// from .../dotnet/shared/Microsoft.NETCore.App/10.0.1 to .../dotnet.
			var dir = new DirectoryInfo(RuntimeEnvironment.GetRuntimeDirectory());

			while (!string.Equals(dir.Name, "dotnet", StringComparison.OrdinalIgnoreCase))
			{
				if ((dir = dir.Parent) == null)
				{
					LogCore.Write("Unable to activate Roslyn SDK Preview: cannot resolve dotnet folder.", null);
					return [ ];
				}
			}

			var sdkRoot = new DirectoryInfo(Path.Combine(dir.FullName, "sdk"));
			if (!sdkRoot.Exists)
			{
				LogCore.Write($"Unable to activate Roslyn SDK Preview: SDK folder '{sdkRoot}' does not exist.", null);
				return [ ];
			}

			// Prefers the highest release SDK: names without a hyphen that parse as a version, so
			// 11.0.101 beats 11.0.100.
			var sdkDir = sdkRoot.GetDirectories(sdkMajorMinor + ".*")
				.Where(di => !di.Name.Contains('-')) // don't use a preview
				.Select(di => new { di, version = Version.TryParse(di.Name, out var v) ? v : null })
				.Where(a => a.version != null)
				.OrderByDescending(a => a.version)
				.Select(a => a.di.FullName)
				.FirstOrDefault();

			if (sdkDir == null)
			{
				// Falls back to prerelease SDKs. "11.0.100-rc.2.1" gives patch 100, label "rc" and
				// number 2. Sorting is by patch, then label, then number, all descending, so "rc"
				// ranks above "preview" at the same patch.
				sdkDir = sdkRoot.GetDirectories(sdkMajorMinor + ".*")
					.Select(di => new { di, rest = di.Name.Substring(sdkMajorMinor.Length + 1) })
					.Select(a => new { a, hyphenIndex = a.rest.IndexOf('-') })
					.Where(a => a.hyphenIndex > 0)
					.Select(a => new { a, patch = int.TryParse(a.a.rest[..a.hyphenIndex], out var patch) ? patch : 0 })
					.Where(a => a.patch > 0)
					.Select(a => new { a, release = a.a.a.rest[(a.a.hyphenIndex + 1) ..] })
					.Select(a => new { a, relParts = a.release.Split('.') })
					.Select(a => new { a, relLabel = a.relParts[0].ToLowerInvariant() })
					.Select(a => new { a, relNum = a.a.relParts.Length > 1 && int.TryParse(a.a.relParts[1], out var num) ? num : 0 })
					.OrderByDescending(a => a.a.a.a.a.patch)
					.ThenByDescending(a => a.a.relLabel)
					.ThenByDescending(a => a.relNum)
					.Select(a => a.a.a.a.a.a.a.di.FullName)
					.FirstOrDefault();
			}

			if (sdkDir == null)
			{
				LogCore.Write("Unable to activate Roslyn SDK Preview: .NET " + sdkMajorMinor + " has not been installed.", null);
				return [ ];
			}

			var roslynPreviewDir = Path.Combine(sdkDir, "DotnetTools", "dotnet-format");
			if (!Directory.Exists(roslynPreviewDir))
			{
				LogCore.Write("Unable to activate Roslyn SDK Preview: folder '" + roslynPreviewDir + "' does not exist.", null);
				return [ ];
			}

			// Collects four file-name patterns from the tool folder into one list.
			var previewPaths = Directory.GetFiles(roslynPreviewDir, "Microsoft.CodeAnalysis*.dll")
				.Concat(Directory.GetFiles(roslynPreviewDir, "Microsoft.VisualStudio*.dll"))
				.Concat(Directory.GetFiles(roslynPreviewDir, "Microsoft.Build*.dll"))
				.Concat(Directory.GetFiles(roslynPreviewDir, "Humanizer.dll"))
				.ToArray();

			// Fewer than 18 matching files is treated as an incomplete set.
			if (previewPaths.Length < 18)
			{
				LogCore.Write($"Unable to activate Roslyn SDK Preview: only {previewPaths.Length} matching assemblies found.", null);
				return [ ];
			}

			// Check for an unsupported FX version
			var unsupportedFx = previewPaths.FirstOrDefault(f => FastAssemblyReader.GetTargetFramework(f).Contains(@"Version=v" + RoslynPreviewSdkMajorMinor));
			if (unsupportedFx != null)
			{
				LogCore.Write("Unable to activate Roslyn SDK Preview: assembly '" + unsupportedFx + "' has an unsupported FX target.", null);
				return [ ];
			}

			// Check for Transitives in higher version (which indicates unsupported FX)
			var unsupportedTransitive = previewPaths.FirstOrDefault(f => FastAssemblyReader.GetReferences(f).Any(r =>
				r.Name.StartsWith("System") && r.Version.Major > Environment.Version.Major));

			if (unsupportedTransitive != null)
			{
				LogCore.Write("Unable to activate Roslyn SDK Preview: assembly '" + unsupportedTransitive + "' references an assembly with an unsupported FX target.", null);
				return [ ];
			}

			return previewPaths;
		}
		catch (Exception ex)
		{
			// Logs the innermost exception's type, message and stack trace.
			var inner = ex.GetBaseException();
			LogCore.Write(inner?.GetType().Name + " " + inner?.Message + inner?.StackTrace, null);
			return [ ];
		}
	}
}
