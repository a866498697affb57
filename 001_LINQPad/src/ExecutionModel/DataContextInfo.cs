using LINQPad.Extensibility.DataContext;

namespace LINQPad.ExecutionModel;

/// <summary>The data context that a connection's driver built: its assembly, type and namespace, and the schema tree.</summary>
public class DataContextInfo
{
	public string AssemblyPath { get; init; }
	/// <summary>The full name of the data context type (UserQuery's base class), or null.</summary>
	public string TypeName { get; init; }
	/// <summary>The namespace of the generated types (imported by queries), or null.</summary>
	public string DataContextNamespace { get; init; }
	/// <summary>The schema explorer tree that the driver read with it.</summary>
	public List<ExplorerItem> Schema { get; init; }
}
