using LINQPad.Extensibility.DataContext;

namespace LINQPad;

/// <summary>
/// Dump writes an object to the query's output (the process's standard output) and returns it. When the UI
/// services are loaded (LINQPad.Runtime.UI, on Windows), the objects that they show (controls, WPF elements, dataflow
/// blocks) go to them instead. Explore shows an object in a grid panel (through the UI services).
/// </summary>
public static class DumpExtensions
{
	public static T Dump<T> (this T o) => Dump (o, null);

	public static T Dump<T> (this T o, string description)
	{
		if (o is not null && o is not string && RuntimeUI.IsLoaded && OperatingSystem.IsWindows ())
		{
			var ui = RuntimeUI.Services;
			if (ui.DisplayControl (o, description) || ui.DumpWpfElement (o, description) || ui.DumpSpecial (o, description))
				return o;
		}
		if (!string.IsNullOrEmpty (description)) Console.Out.WriteLine (description);
		Console.Out.WriteLine (o is null ? "null" : o is global::Hyperlinq.HNode node ? TextOf (node) : o.ToString ());
		return o;
	}

	/// <summary>
	/// As Dump (o, description); depth limits how many levels of nested members are expanded (the text output
	/// here expands none, so every depth gives the same).
	/// </summary>
	public static T Dump<T> (this T o, string description, int? depth) => o.Dump (description);

	/// <summary>Dumps the object under a title of its own (a new output panel where the host has panels).</summary>
	public static T DumpToNewPanel<T> (this T o, string panelTitle) => o.Dump (panelTitle);

	public static T Explore<T> (this T o, GridOptions options)
	{
		RuntimeUI.Services.DisplayInGrid (o, options);
		return o;
	}

	/// <summary>The text of an HTML node: the text of its content, in order.</summary>
	static string TextOf (global::Hyperlinq.HNode node) =>
		node is global::Hyperlinq.HText text ? text.Text : string.Concat ((node.Children ?? []).Select (TextOf));
}
