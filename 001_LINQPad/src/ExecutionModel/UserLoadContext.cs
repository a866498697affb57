using System.Reflection;
using System.Runtime.Loader;

namespace LINQPad.ExecutionModel;

/// <summary>
/// The load context of a query's own assemblies: it loads them from the paths that the query's references
/// (NuGet packages, files) resolved to, by simple name; the rest comes from the default context.
/// </summary>
class UserLoadContext : AssemblyLoadContext
{
	public AssemblyProbingSet ProbingSet { get; }

	public UserLoadContext (AssemblyProbingSet probingSet, string name = "Query") : base (name, isCollectible: true) => ProbingSet = probingSet;

	protected override Assembly Load (AssemblyName assemblyName) =>
		assemblyName.Name != null && ProbingSet.RuntimePathsBySimpleName.TryGetValue (assemblyName.Name, out var path) ? LoadFromAssemblyPath (path) : null;
}

/// <summary>Where a query's assemblies are: simple name → the path of the assembly to run with.</summary>
class AssemblyProbingSet
{
	public Dictionary<string, string> RuntimePathsBySimpleName { get; } = new (StringComparer.OrdinalIgnoreCase);
}
