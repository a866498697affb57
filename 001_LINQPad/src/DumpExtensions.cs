namespace LINQPad;

/// <summary>
/// Dump writes an object to the query's output (the process's standard output) and returns it.
/// </summary>
public static class DumpExtensions
{
	public static T Dump<T> (this T o)
	{
		Console.Out.WriteLine (o is null ? "null" : o.ToString ());
		return o;
	}
}
