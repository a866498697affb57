namespace LINQPad.Extensibility.DataContext;

/// <summary>
/// An installed driver as the driver lists show it: its name, version, author and folder, and the loader that gives it.
/// </summary>
public class DCDriverInfo
{
	public DCDriverLoader Loader { get; }

	public DCDriverInfo (DCDriverLoader loader) => Loader = loader;

	public string Name => Loader.CachedDriver?.Name ?? "LINQ to SQL";
	public string Author => Loader.CachedDriver?.Author ?? "";
	public string DisplayVersion => Loader.CachedDriver?.Version?.ToString ();
	public string Location => Loader.CachedDriver is { } d ? Path.GetDirectoryName (d.GetType ().Assembly.Location) : "";
}
