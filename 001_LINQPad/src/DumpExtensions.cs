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

	/// <summary>Writes the description on a line of its own, then the object.</summary>
	public static T Dump<T> (this T o, string description)
	{
		if (description != null) Console.Out.WriteLine (description);
		return o.Dump ();
	}

	/// <summary>
	/// As Dump (o, description); depth limits how many levels of nested members are expanded (the text output
	/// here expands none, so every depth gives the same).
	/// </summary>
	public static T Dump<T> (this T o, string description, int? depth) => o.Dump (description);
}
