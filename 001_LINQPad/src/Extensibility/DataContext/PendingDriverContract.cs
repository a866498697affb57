namespace LINQPad.Extensibility.DataContext
{
	// Stand-in until the data-context contract (branch "drivers") is merged: only the members that the
	// compiler calls, in the shape that branch gives them. Delete this file when DataContextDriver,
	// IConnectionInfo and LINQPad.Repository arrive.

	public interface IConnectionInfo { }

	public abstract class DataContextDriver
	{
		public virtual IEnumerable<string> GetNamespacesToAdd (IConnectionInfo cxInfo) => [];
		public virtual IEnumerable<string> GetNamespacesToRemove (IConnectionInfo cxInfo) => [];
	}
}

namespace LINQPad
{
	public class Repository : Extensibility.DataContext.IConnectionInfo
	{
		public Extensibility.DataContext.DataContextDriver Driver { get; set; }
		/// <summary>True when the driver builds the data context from the schema (rather than a static, user-supplied type).</summary>
		public bool DynamicSchema { get; set; }
		/// <summary>The full name of a static data context type.</summary>
		public string CustomTypeName { get; set; } = "";
	}
}
