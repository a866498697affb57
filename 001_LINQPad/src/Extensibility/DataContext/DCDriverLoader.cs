using LINQPad.ExecutionModel;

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

	static DCDriverLoader _linqToSqlDriverLoader;

	/// <summary>
	/// The default driver's loader: LINQ to SQL, whose SQL Server driver (LINQPad.Drivers.SqlServer.StaticDriver in
	/// LINQPad.Drivers.LinqToSql) is loaded by name when first asked for.
	/// </summary>
	public static DCDriverLoader DefaultLoader => LinqToSqlDriverLoader;

	public static DCDriverLoader LinqToSqlDriverLoader => _linqToSqlDriverLoader ??=
		new ((DataContextDriver)Activator.CreateInstance (Type.GetType ("LINQPad.Drivers.SqlServer.StaticDriver, LINQPad.Drivers.LinqToSql", true)));

	static DCDriverLoader[] _internalDriverLoaders;

	/// <summary>
	/// The drivers built into the program, as Add Connection lists them: LINQ to SQL, then EF Core's dynamic and static
	/// drivers (loaded by name, as the LINQ to SQL driver is). A connection names its driver by InternalID among these.
	/// </summary>
	public static DCDriverLoader[] InternalDriverLoaders => _internalDriverLoaders ??= [LinqToSqlDriverLoader,
		.. new[] { "DynamicDriver", "StaticDriver" }.Select (name => new DCDriverLoader ((DataContextDriver)Activator.CreateInstance (
			Type.GetType ("LINQPad.Drivers.EFCore." + name + ", LINQPad.Drivers.EFCore", true))))];

	/// <summary>
	/// A proxy that runs calls on this loader's driver for a connection. The program names the process that isolates
	/// them (processName); here the proxy runs them in-process, its plainest working form: nothing that the connection
	/// dialog asks of the driver (database lists, create database) needs a process of its own.
	/// </summary>
	public DriverProxy CreateDriverProxy (string processName, Repository repository) => new (CachedDriver);
}
