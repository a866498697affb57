/*
 * The part's own helper methods under the program's class name Extensions (LINQPad.Extensions).
 */
namespace LINQPad;

internal static class Extensions
{
	/// <summary>Dumps the object under the description (called by class name, so not an extension method here).</summary>
	public static T Dump<T> (T o, string description) => DumpExtensions.Dump (o, description);
}
