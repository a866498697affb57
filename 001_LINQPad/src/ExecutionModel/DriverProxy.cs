using LINQPad.Extensibility.DataContext;

namespace LINQPad.ExecutionModel;

/// <summary>
/// Calls into a connection's driver (third-party code) so that its faults are logged rather than
/// reaching the caller.
/// </summary>
public class DriverProxy : IDisposable
{
	public readonly DataContextDriver Driver;

	public DriverProxy (DataContextDriver driver) => Driver = driver;

	/// <summary>Runs func on the driver; with ignoreErrors, a fault is logged and default returned.</summary>
	public T Eval<T> (Func<DataContextDriver, T> func, bool ignoreErrors)
	{
		try
		{
			return func (Driver);
		}
		catch (Exception ex) when (ignoreErrors)
		{
			Log.Write (ex, "Driver " + Driver.GetType().FullName);
			return default;
		}
	}

	/// <summary>Runs func on the driver off the caller's thread; a fault reaches the awaiting caller.</summary>
	public Task<T> EvalAsync<T> (Func<DataContextDriver, T> func) => Task.Run (() => func (Driver));

	/// <summary>An in-process proxy holds nothing to release.</summary>
	public void Dispose () { }
}

/// <summary>The driver calls that the compiler makes, with a null result read as empty.</summary>
public static class DataContextDriverExtensions
{
	public static IEnumerable<string> GetNamespacesToAddInternal (this DataContextDriver driver, Repository repository) =>
		driver.GetNamespacesToAdd (repository) ?? [];

	public static IEnumerable<string> GetNamespacesToRemoveInternal (this DataContextDriver driver, Repository repository) =>
		driver.GetNamespacesToRemove (repository) ?? [];
}
