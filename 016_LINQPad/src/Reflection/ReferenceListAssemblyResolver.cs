using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.PortableExecutable;
using System.Reflection.Metadata;
using System.Threading.Tasks;
using ICSharpCode.Decompiler.Metadata;

namespace LINQPad.Reflection
{
	// Resolves assemblies from an exact list of reference paths (e.g., LINQPad's own references),
	// falling back to the decompiler's universal resolver for anything not in the list.

	internal class ReferenceListAssemblyResolver : IAssemblyResolver, IDisposable
	{
		private readonly Dictionary<string, string> _byName; // assembly simple name -> full path
		/// <summary>
		/// Keyed by full path, ignoring case. A failed load is cached as null and is not retried.
		/// </summary>
		private readonly ConcurrentDictionary<string, MetadataFile> _peFileCache = new(StringComparer.OrdinalIgnoreCase);
		private readonly UniversalAssemblyResolver _fallback;

		public ReferenceListAssemblyResolver (string mainAssemblyPath, IEnumerable<string> referencePaths, string targetFramework = null)
		{
			_byName = new Dictionary<string, string> (StringComparer.OrdinalIgnoreCase);

			if (referencePaths != null)
			{
				foreach (var path in referencePaths)
				{
					if (string.IsNullOrEmpty (path))
						continue;

					// Missing files are dropped so that a stale path never shadows the fallback's
					// resolution.
					if (!File.Exists (path))
						continue;

					// The name is the file name without extension, e.g. System.Text.Json for
					// System.Text.Json.dll, and is matched against the reference's simple name.
					var name = Path.GetFileNameWithoutExtension (path);
					
					if (string.IsNullOrEmpty (name))
						continue;

					// TryAdd keeps the first path for a name, so given a\Foo.dll and then
					// b\Foo.dll, a\Foo.dll is used.
					_byName.TryAdd (name, path);
				}
			}

			_fallback = new UniversalAssemblyResolver (
				mainAssemblyPath,
				false,
				targetFramework,
				null,
				PEStreamOptions.Default,
				MetadataReaderOptions.ApplyWindowsRuntimeProjections);

			// Let the fallback resolver also see the directories containing the reference list.
			
			var dirs = new HashSet<string> (StringComparer.OrdinalIgnoreCase);
			
			foreach (var path in _byName.Values)
			{
				var dir = Path.GetDirectoryName (path);
				if (!string.IsNullOrEmpty (dir) && dirs.Add (dir))
					_fallback.AddSearchDirectory (dir);
			}
		}

		/// <summary>
		/// The async version always returns a completed task, so blocking on it never waits.
		/// </summary>
		public MetadataFile Resolve (IAssemblyReference reference)
			=> ResolveAsync (reference).GetAwaiter().GetResult();

		public Task<MetadataFile> ResolveAsync (IAssemblyReference reference)
		{
			if (reference == null) return Task.FromResult<MetadataFile> (null);
			
			// A listed name never reaches the fallback, even if loading that file fails.
			if (_byName.TryGetValue (reference.Name, out var path))
				return Task.FromResult (LoadPEFile (path));

			// Fall back to the default behavior (GAC / framework resolution).
			
			try { return Task.FromResult (_fallback.Resolve (reference)); }
			catch { return Task.FromResult<MetadataFile> (null); }
		}

		public MetadataFile ResolveModule (MetadataFile mainModule, string moduleName)
			=> ResolveModuleAsync (mainModule, moduleName).GetAwaiter().GetResult();

		public Task<MetadataFile> ResolveModuleAsync (MetadataFile mainModule, string moduleName)
		{
			try { return Task.FromResult (_fallback.ResolveModule (mainModule, moduleName)); }
			catch { return Task.FromResult<MetadataFile> (null); }
		}

		private MetadataFile LoadPEFile (string path)
			=> _peFileCache.GetOrAdd (path, static p =>
			{
				try { return new PEFile (p, PEStreamOptions.Default, MetadataReaderOptions.ApplyWindowsRuntimeProjections); }
				catch { return null; }
			});

		public void Dispose()
		{
			// Values are copied before clearing; the as-cast skips null entries left by failed
			// loads.
			var resolved = _peFileCache.Values.ToArray();
			_peFileCache.Clear();
			
			foreach (var f in resolved)
				(f as IDisposable)?.Dispose();
		}
	}
}
