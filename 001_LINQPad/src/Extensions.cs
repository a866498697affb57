using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using LINQPad.Extensibility.DataContext;

namespace LINQPad;

/// <summary>
/// Dump writes an object to the query's output (the process's standard output) and returns it. When the UI
/// services are loaded (LINQPad.Runtime.UI, on Windows), the objects that they show (controls, WPF elements, dataflow
/// blocks) go to them instead. Explore shows an object in a grid panel (through the UI services).
/// </summary>
public static class Extensions
{
	/// <summary>How many levels of nested members Dump expands when no depth is given.</summary>
	public const int DefaultDepth = 3;

	public static T Dump<T> (this T o) => Dump (o, null);

	public static T Dump<T> (this T o, string description) => Dump (o, description, null);

	/// <summary>As Dump (o, description); depth limits how many levels of nested members are expanded.</summary>
	public static T Dump<T> (this T o, string description, int? depth)
	{
		if (o is not null && o is not string && RuntimeUI.IsLoaded && OperatingSystem.IsWindows ())
		{
			var ui = RuntimeUI.Services;
			if (ui.DisplayControl (o, description) || ui.DumpWpfElement (o, description) || ui.DumpSpecial (o, description))
				return o;
		}
		// In a query process, the output goes to the program (as text and HTML, or to a grid).
		if (ExecutionModel.Server.CurrentServer?.Dump (o, description, depth ?? DefaultDepth) != true)
			WriteText (Console.Out, o, description, depth ?? DefaultDepth);
		return o;
	}

	/// <summary>Dumps the object under a title of its own (a new output panel where the host has panels).</summary>
	public static T DumpToNewPanel<T> (this T o, string panelTitle) => o.Dump (panelTitle);

	public static T Explore<T> (this T o, GridOptions options)
	{
		RuntimeUI.Services.DisplayInGrid (o, options);
		return o;
	}

	/// <summary>
	/// Dump's text output: the description (if any), then the object: a collection one item a line, any other object
	/// on one line, its public properties and fields as { Name = value, … } down to depth levels. The query's
	/// data-context driver first gets each object to write (PreprocessObjectToWrite) and may put another in its place.
	/// </summary>
	public static void WriteText (TextWriter writer, object o, string description, int depth)
	{
		if (!string.IsNullOrEmpty (description)) writer.WriteLine (description);
		if (o is IEnumerable items && o is not string && o is not IDictionary<string, object>)
			foreach (var item in items) writer.WriteLine (TextOf (item, depth, [o]));
		else
			writer.WriteLine (TextOf (o, depth, []));
	}

	/// <summary>One line of text for a value: its own ToString where its type has one written for it, else its members (to depth levels).</summary>
	static string TextOf (object o, int depth, object[] parents)
	{
		ExecutionModel.Server.CurrentServer?.DataContextDriver?.PreprocessObjectToWrite (ref o, new ObjectGraphInfo { ParentHierarchy = parents });
		if (o is null) return "null";
		if (o is string s) return s;
		if (o is global::Hyperlinq.HNode node) return TextOf (node);
		if (depth <= 0) return o.ToString ();
		object[] inner = [o, .. parents];
		// A driver's stand-in for an object is a dictionary of its members (keeping the object itself under __underlyingObject).
		if (o is IDictionary<string, object> dictionary)
			return "{ " + string.Join (", ", dictionary.Where (m => m.Key != "__underlyingObject").Select (m => m.Key + " = " + TextOf (m.Value, depth - 1, inner))) + " }";
		if (o is IEnumerable items) return "[" + string.Join (", ", items.Cast<object> ().Select (i => TextOf (i, depth - 1, inner))) + "]";
		var type = o.GetType ();
		// A type's own ToString speaks for it, but not one that the compiler wrote (anonymous types, records).
		var toString = type.GetMethod ("ToString", Type.EmptyTypes);
		if (toString.DeclaringType != typeof (object) && !toString.IsDefined (typeof (CompilerGeneratedAttribute)) && !toString.DeclaringType.IsDefined (typeof (CompilerGeneratedAttribute)))
			return o.ToString ();
		var members = type.GetProperties (BindingFlags.Public | BindingFlags.Instance).Where (p => p.CanRead && p.GetIndexParameters ().Length == 0)
			.Select (p => (p.Name, Value: (Func<object>)(() => p.GetValue (o))))
			.Concat (type.GetFields (BindingFlags.Public | BindingFlags.Instance).Select (f => (f.Name, Value: (Func<object>)(() => f.GetValue (o)))));
		return "{ " + string.Join (", ", members.Select (m => m.Name + " = " + TextOf (m.Value (), depth - 1, inner))) + " }";
	}

	/// <summary>The text of an HTML node: the text of its content, in order.</summary>
	static string TextOf (global::Hyperlinq.HNode node) =>
		node is global::Hyperlinq.HText text ? text.Text : string.Concat ((node.Children ?? []).Select (c => TextOf (c)));
}
