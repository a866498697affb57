using System.Reflection;
using System.Runtime.Loader;

namespace LINQPad.ExecutionModel;

/// <summary>
/// The load context of a query's own assemblies: it loads them from the paths that the query's references
/// (NuGet packages, files) resolved to, by simple name, and their native libraries from the runtimes folder beside
/// them; LINQPad.Runtime is the one this context's host runs, and the framework and the rest come from the default
/// context.
/// </summary>
class UserLoadContext : AssemblyLoadContext
{
	public AssemblyProbingSet ProbingSet { get; }

	public UserLoadContext (AssemblyProbingSet probingSet, string name = "Query") : base (name, isCollectible: true) => ProbingSet = probingSet;

	protected override Assembly Load (AssemblyName assemblyName)
	{
		if (assemblyName.Name == typeof (UserLoadContext).Assembly.GetName ().Name) return typeof (UserLoadContext).Assembly;
		if (assemblyName.Name == null || TPA.Fx.ContainsKey (assemblyName.Name)) return null;
		return ProbingSet.RuntimePathsBySimpleName.TryGetValue (assemblyName.Name, out var path) ? LoadFromAssemblyPath (path) : null;
	}

	protected override IntPtr LoadUnmanagedDll (string unmanagedDllName)
	{
		var fileNames = new[] { unmanagedDllName, "lib" + unmanagedDllName }.SelectMany (n => new[] { n, n + ".so", n + ".dylib", n + ".dll" });
		var native = ProbingSet.RuntimePathsBySimpleName.Values.Select (Path.GetDirectoryName).Distinct ()
			.Select (folder => Path.Combine (folder, "runtimes", System.Runtime.InteropServices.RuntimeInformation.RuntimeIdentifier, "native"))
			.SelectMany (folder => fileNames.Select (n => Path.Combine (folder, n)))
			.FirstOrDefault (File.Exists);
		return native == null ? IntPtr.Zero : LoadUnmanagedDllFromPath (native);
	}
}

/// <summary>Where a query's assemblies are: simple name → the path of the assembly to run with.</summary>
class AssemblyProbingSet
{
	public Dictionary<string, string> RuntimePathsBySimpleName { get; } = new (StringComparer.OrdinalIgnoreCase);
}
