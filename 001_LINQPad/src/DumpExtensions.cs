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

	/// <summary>Dumps the object under a title of its own (a new output panel where the host has panels).</summary>
	public static T DumpToNewPanel<T> (this T o, string panelTitle) => o.Dump (panelTitle);

	static System.Reflection.MethodInfo _displayInGrid;
	static object _runtimeUIServices;

	/// <summary>
	/// Shows the object in a grid panel of its own (the runtime UI's DisplayInGrid, in LINQPad.Runtime.UI, loaded
	/// when first needed). Where that assembly can't load (no desktop UI), the object is dumped instead.
	/// </summary>
	public static T Explore<T> (this T o, Extensibility.DataContext.GridOptions options = null)
	{
		options ??= new Extensibility.DataContext.GridOptions ();
		try
		{
			if (_displayInGrid == null)
			{
				var type = System.Reflection.Assembly.Load ("LINQPad.Runtime.UI").GetType ("LINQPad.UI.RuntimeUIServices", true);
				_runtimeUIServices = Activator.CreateInstance (type, true);
				_displayInGrid = type.GetMethod ("DisplayInGrid", [typeof (object), typeof (Extensibility.DataContext.GridOptions)]);
			}
		}
		catch (Exception ex) when (ex is FileNotFoundException or TypeLoadException or BadImageFormatException or PlatformNotSupportedException)
		{
			return o.Dump (options.PanelTitle);
		}
		_displayInGrid.Invoke (_runtimeUIServices, [o, options]);
		return o;
	}
	/// <summary>
	/// As Dump (o, description); depth limits how many levels of nested members are expanded (the text output
	/// here expands none, so every depth gives the same).
	/// </summary>
	public static T Dump<T> (this T o, string description, int? depth) => o.Dump (description);
}
