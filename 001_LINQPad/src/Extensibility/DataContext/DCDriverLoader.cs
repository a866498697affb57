namespace LINQPad.Extensibility.DataContext;

/// <summary>
/// Where a connection's data-context driver comes from, and the driver it gives. The connections explorer lists
/// connections by their drivers' SortOrder: the default driver (LINQ to SQL, no driver object) first, then the
/// program's own drivers, then drivers from elsewhere.
/// </summary>
public class DCDriverLoader
{
	public DataContextDriver CachedDriver { get; }

	public DCDriverLoader (DataContextDriver driver) => CachedDriver = driver;

	/// <summary>The ID of a driver built into the program (the default driver's is "LinqToSql"); null for drivers from elsewhere.</summary>
	public string InternalID => SortOrder == 2 ? null : CachedDriver?.GetType ().FullName ?? "LinqToSql";

	public int SortOrder => CachedDriver == null ? 0 : CachedDriver.GetType().Assembly.GetName().Name.StartsWith ("LINQPad.") ? 1 : 2;
}
