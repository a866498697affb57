namespace LINQPad.Extensibility.DataContext;

// Stand-in until the data-context contract (branch "drivers") is merged: only the members that
// the compiler calls. Delete this file when DataContextDriver, IConnectionInfo and Repository arrive.

public interface IConnectionInfo
{
	bool DynamicSchema { get; }
}

public class Repository : IConnectionInfo
{
	public bool DynamicSchema { get; set; }
	/// <summary>The full name of a static data context type, or null.</summary>
	public string CustomTypeName { get; set; }
}

public abstract class DataContextDriver
{
	public virtual IEnumerable<string> GetNamespacesToAdd (IConnectionInfo cxInfo) => [];
	public virtual IEnumerable<string> GetNamespacesToRemove (IConnectionInfo cxInfo) => [];
}
