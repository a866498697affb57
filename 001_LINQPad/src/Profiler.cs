/*
 * Profiling hooks that record nothing: the two IDisposable methods return null, and the load
 * helper calls LoadFromAssemblyPath directly.
 */
namespace LINQPad;

internal static class Profiler
{
	public static IDisposable LogFileOpen (string path)
	{
		return null;
	}

	public static IDisposable Log (string operation, int maxTime)
	{
		return null;
	}

	public static System.Reflection.Assembly LoadFromAssemblyPathProfiled(this System.Runtime.Loader.AssemblyLoadContext context, string path)
	{
		return context.LoadFromAssemblyPath(path);
	}
}
