namespace LINQPad;

/// <summary>
/// Options of Dump and Explore that a query can set for all its output (<see cref="Default"/>) or that an
/// object carries with it (<see cref="IWithDumpOptions"/>): formats, culture of numbers, which members show.
/// Null values mean "not set here", so the next level (the user's options) decides.
/// </summary>
public class DumpOptions
{
	/// <summary>The options that apply to the whole query's output.</summary>
	public static DumpOptions Default { get; set; } = new DumpOptions ();

	public DumpFormatStrings FormatStrings { get; set; } = new DumpFormatStrings ();

	public bool? UseInvariantCultureForNumbers { get; set; }

	public bool IncludePrivateMembers { get; set; }

	public bool? AlphabetizeMembers { get; set; }
}

/// <summary>Format strings for the values of dumped dates and numbers; null or empty leaves the default format.</summary>
public class DumpFormatStrings
{
	public string DateTime { get; set; }
	public string DateTimeOffset { get; set; }
	public string DateOnly { get; set; }
	public string TimeOnly { get; set; }
	/// <summary>For int, uint, long and ulong values (not for key columns).</summary>
	public string IntegralNumber { get; set; }
	/// <summary>For float, double and decimal values.</summary>
	public string RealNumber { get; set; }
}

/// <summary>An object that carries its own dump options (made by Dump/Explore overloads that take options).</summary>
public interface IWithDumpOptions
{
	DumpOptions DumpOptions { get; }
}
