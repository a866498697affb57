/*
 * Resolves managed and native dependencies on behalf of an assembly load context. A managed
 * request passes through a fixed sequence: satellite resource assemblies are skipped, the
 * configured runtime assembly is returned for its own name, and an assembly already in the context
 * is reused. Only then does it choose between a framework copy listed in TPA.Fx and an embedded
 * compressed copy, which is written to disk when a materializer exists. A native request is
 * extracted once into a per-user cache folder and loaded from there. Configure must run before
 * LINQPadRuntimeAssembly is read, unless this code itself lives in an assembly named
 * LINQPad.Runtime.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

using static LINQPad.Loader.InternalAssemblyExtractor;
using static LINQPad.Loader.RuntimeAssemblyResolver;

namespace LINQPad.Loader
{
	internal static class RuntimeAssemblyResolver
	{
		/// <summary>
		/// Set by Configure; when still null, LINQPadRuntimeAssembly fills it from the defining
		/// assembly on first read.
		/// </summary>
		private static Assembly? _linqPadRuntimeAssembly;
		private static Assembly? _linqpadGuiAssembly;

		private static readonly string[] NonNuGetDependencies = new[]
		{
			"APS.Shared.dll",
			"APS.SyntaxEditor.dll",
			"Hyperlinq.dll",
			"LINQPad.Debugger.dll",
			"LINQPad.Microsoft.Msagl.GraphViewerGdi.dll",
			"LINQPad.Microsoft.Msagl.Drawing.dll",
			"LINQPad.Microsoft.Msagl.dll",
			"LINQPad.Runtime.UI.dll",
			"LINQPad.Runtime.Compilation.dll",
			"LINQPad.Windows.Forms.DataVisualization.dll",
			"NRefactory.dll",
			"ObjectListView.dll",
			"Resources.dll"
		};

		/// <summary>
		/// Case-insensitive copy of the list above, so membership tests ignore file-name casing.
		/// </summary>
		internal static readonly HashSet<string> NonNuGetHashSet = new(NonNuGetDependencies, StringComparer.OrdinalIgnoreCase);

		public static void Configure(Assembly linqPadRuntimeAssembly, Assembly? linqpadGuiAssembly = null)
		{
			_linqPadRuntimeAssembly = linqPadRuntimeAssembly;
			_linqpadGuiAssembly     = linqpadGuiAssembly;
		}

		/// <summary>
		/// The result is cached in the field; without Configure, any assembly other than
		/// LINQPad.Runtime throws here on first use.
		/// </summary>
		public static Assembly LINQPadRuntimeAssembly =>
			_linqPadRuntimeAssembly ??=
				typeof(RuntimeAssemblyResolver).Assembly.GetName().Name.EqualsNoCaseOrdinal("LINQPad.Runtime")
					? typeof(RuntimeAssemblyResolver).Assembly
					: throw new InvalidOperationException("RuntimeAssemblyResolver is unconfigured");

		public static Assembly? LINQPadGuiAssembly => _linqpadGuiAssembly;

		private static string? LINQPadRuntimePath => LINQPadRuntimeAssembly?.Location;

		/// <summary>
		/// Returning null leaves the request to default resolution by the load context.
		/// </summary>
		internal static Assembly? ResolveAssembly(AssemblyLoadContext alc, string simpleName, Version version)
		{
			if (simpleName.EndsWith(".resources", StringComparison.OrdinalIgnoreCase))
				return null;

			if (simpleName.EqualsNoCaseOrdinal("LINQPad.Runtime"))
				return LINQPadRuntimeAssembly;

			var fullName = $"{simpleName} {version}";

			// First, see if this assembly already exists in this ALC
			var inALC = alc.Assemblies.FirstOrDefault(a => a.GetName().Name.EqualsNoCaseOrdinal(simpleName));
			// Reusing an assembly that is already loaded keeps a second copy of the same name out
			// of this context.
			if (inALC != null)
				return inALC;

			if (simpleName.StartsWithOrdinal("FSharp.", true))
			{
				// Below runtime major version 8, F# assemblies stay in this context; from 8 on,
				// they are loaded into the default context instead.
				if (Environment.Version.Major < 8)
					AssemblyLog.Log(fullName + " F# assembly - cannot use default ALC");
				else
				{
					AssemblyLog.Log(fullName + " F# assembly - using default ALC");
					alc = AssemblyLoadContext.Default;
				}
			}

			TPA.Fx.TryGetValue(simpleName, out var fxPath);
			// A framework entry whose file is missing on disk is treated as absent.
			if (fxPath != null && !File.Exists(fxPath))
				fxPath = null;

			// On runtimes older than 6, a name that has a framework copy is never loaded from
			// embedded bytes.
			if (fxPath != null && Environment.Version.Major < 6)
				return null;

			var materializer = GetJustInTimeMaterializedFolder(simpleName);

			// A materializer that is already valid loads straight from disk without decompressing;
			// otherwise the bytes are saved first and then loaded from the same path.
			if (materializer?.IsValid == true)
				return alc.LoadFromAssemblyPath(materializer.MaterializedPath);

			if (DeflateAssembly(simpleName) is not { } bytes)
				return null;

			if (materializer != null)
			{
				materializer.Save(bytes);
				return alc.LoadFromAssemblyPath(materializer.MaterializedPath);
			}

			var ms = new MemoryStream(bytes);

			// With no framework copy, the embedded bytes load directly from memory.
			if (fxPath == null)
				return alc.LoadFromStream(ms);

			// For assemblies we fall back to from the FX folder, we pick whichever version is higher

			var internalVersionText = GetInternalAssemblyVersion(simpleName);

			Version? fxVersion = null;

			if (!string.IsNullOrEmpty(internalVersionText) && Version.TryParse(internalVersionText!, out var ourVersion))
			{
				if (ourVersion > (fxVersion = GetFileVersion(fxPath)))
				{
					AssemblyLog.Log($"Resolved {fullName} " + GetDebugVersions() + " ***EMBEDDED VERSION WINS***");
					ms.Position = 0;
					return alc.LoadFromStream(ms);
				}
			}

			// When using the FX folder, we need to make sure we pick up the right transitive versions of any assemblies.
			// This is only necessary for the LINQPad.Runtime references (ie, Newtonsoft.Json)
			if (!CheckTransitives || simpleName.EqualsNoCaseOrdinal("System.Reflection.Metadata")) // No transitives, for sure
			{
				// Loads the framework file into this context without reading its references.
				return AssemblyLog.Log(() => Profiler.LoadFromAssemblyPathProfiled(alc, fxPath),
				                       $"Resolved {fullName} to {fxPath} ***FX WINS*** (own ALC)");
			}

			// Keeps only those references of the framework file that the runtime assembly embeds
			// as resources.
			var transitives = GetTransitives(fxPath).Where(IsLINQPadRuntimeAssembly);

			// With no embedded references, null lets the default context supply the framework
			// copy.
			if (!transitives.Any())
				return AssemblyLog.Log<Assembly?>(() => null, $"Resolved {fullName} to {fxPath} ***FX WINS*** - no transitives found, default ALC");

			if (AssemblyLog.EnableLogging)
			{
				AssemblyLog.Log($"Resolved {fullName} to {fxPath} ***FX WINS***" + "\r\n" +
				                "   Transitives: " + string.Join("; ", transitives.Select(t => t.Name + " " + t.Version)));
			}
			// Loading into this context routes the file's embedded references back through this
			// resolver.
			return Profiler.LoadFromAssemblyPathProfiled(alc, fxPath);

			string GetDebugVersions() => AssemblyLog.EnableLogging ? $"InternalVersion={internalVersionText}; FxVersion={fxVersion}" : "";
		}

		public static bool CheckTransitives = true;

		private static AssemblyName[] GetTransitives(string path) => LINQPad.Reflection.FastAssemblyReader.GetReferences(path);

		private static HashSet<string>? _runtimeAssemblies;

		private static HashSet<string> GetRuntimeAssemblies()
		{
			// Example: "LINQPad.assemblies.Newtonsoft.Json.bin" yields "Newtonsoft.Json". The
			// length check requires at least one character between the prefix and the
			// four-character suffix.
			return LINQPadRuntimeAssembly.GetManifestResourceNames()
			                             .Where(n => n.StartsWith("LINQPad.assemblies.", StringComparison.OrdinalIgnoreCase) && n.Length > "LINQPad.assemblies.".Length + 4) // Trim off .bin
			                             .Select(n => n[("LINQPad.assemblies.".Length) ..^4])
			                             .ToHashSet(StringComparer.OrdinalIgnoreCase);
		}

		private static HashSet<string> RuntimeAssemblies => _runtimeAssemblies ??= GetRuntimeAssemblies();

		private static Version GetFileVersion(string path)
		{
			return Version.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion, out var version) ? version : new Version(0, 0, 0, 0);
		}

		private static bool IsLINQPadRuntimeAssembly(AssemblyName name) => RuntimeAssemblies.Contains(name.Name!);

		public static IntPtr ResolveUnmanaged(string name)
		{
			// Example: "foo.dll" on Windows becomes "foo". On Unix only .so or .dylib are
			// stripped, so "foo.dll" is kept whole there.
			if (GlobalConstants.IsUnix && (name.EndsWithOrdinal(".so", true) || name.EndsWithOrdinal(".dylib", true)) ||
			    !GlobalConstants.IsUnix   && name.EndsWithOrdinal(".dll", true))
			{
				name = Path.GetFileNameWithoutExtension(name);
			}

			var rid = Processor.Running.Suffix;
			// The cache folder name and the embedded key both add the processor suffix, and the
			// cached file always takes a .dll extension whatever the platform.
			var cacheFolder = Path.Combine(SpecialFolders.LocalUserVersioned, $"win{rid}");
			var cachePath = Path.Combine(cacheFolder, name + ".dll");
			
			if (!File.Exists(cachePath))
			{
				var key = name + rid;
				
				if (DeflateAssembly(key) is not {} bytes)
					return IntPtr.Zero;
				
				if (!Directory.Exists(cacheFolder))
					Directory.CreateDirectory(cacheFolder);

				// The bytes go to a private temporary file first and are then moved into place, so
				// a partly written file is never seen under the cache name.
				var tempPath = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
				File.WriteAllBytes(tempPath, bytes);

				try
				{
					File.Move(tempPath, cachePath);
				}
				catch (IOException) when (File.Exists(cachePath))
				{
					// Another process placed the file first; its copy is complete and is used.
					File.Delete(tempPath);
				}
			}
			
			AssemblyLog.Log("Resolving native: " + name + " " + cachePath);
			// Loads from the cache path whether the file was just written or already present.
			return NativeLibrary.Load(cachePath);
		}
	}

	internal class AssemblyLog
	{
		internal static string LogFilePath               = Path.Combine(Path.GetTempPath(), "LINQPad8", "AssemblyLogRelease.txt");
		/// <summary>
		/// Evaluated once at type initialisation, so creating the log file later does not enable
		/// logging in a running process.
		/// </summary>
		internal static readonly bool EnableLogging      = File.Exists(LogFilePath);

		/// <summary>
		/// The message is written before value is evaluated.
		/// </summary>
		internal static T Log<T>(Func<T> value, string msg, bool userContext = false)
		{
			Log(msg, userContext);
			return value();
		}

		internal static void Log(string msg, bool userContext = false)
		{
			if (!EnableLogging)
				return;

			string m;
			try
			{
				// If building the prefix throws, the exception message is logged in place of the
				// entry.
				m = AppDomain.CurrentDomain.FriendlyName + " " + Process.GetCurrentProcess().Id + " " + Environment.Version.Major + "." + Environment.Version.Minor +
				    (userContext ? " [user] " : "[internal] ") + msg + "\r\n";
			}
			catch (Exception ex)
			{
				m = ex.Message;
			}

			// Tries the append up to three times; after the third failure the entry is dropped
			// without error.
			for (var i = 0; i < 3; i++)
			{
				try
				{
					File.AppendAllText(LogFilePath, m);
				}
				catch
				{
					// Try again
					continue;
				}

				return;
			}
		}
	}
}
