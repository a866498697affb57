using System.Reflection;

namespace LINQPad.Extensibility.DataContext
{
	/// <summary>
	/// A driver that builds the typed data context itself, from the database's schema.
	/// </summary>
	public abstract class DynamicDataContextDriver : DataContextDriver
	{
		/// <summary>
		/// Reads the schema, writes and compiles the typed data context into assemblyToBuild.CodeBase
		/// and returns the schema explorer tree. nameSpace and typeName name the context class; a driver
		/// may change them.
		/// </summary>
		public abstract List<ExplorerItem> GetSchemaAndBuildAssembly (IConnectionInfo cxInfo, AssemblyName assemblyToBuild, ref string nameSpace, ref string typeName);
	}
}
