/*
 * Supplies a static step the profiler calls after attaching to a process and before creating its
 * CLR runtime.
 */
namespace LINQPad;

internal static class ClrMdWorkarounds
{
	public static void PatchDefaultAssembliesPath()
	{
	}
}
