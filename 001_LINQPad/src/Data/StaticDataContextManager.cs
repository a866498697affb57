using System.Reflection;
using LINQPad.Extensibility.DataContext;

namespace LINQPad.Data
{
	/// <summary>
	/// The schema of a connection whose static driver reads it from the user's own typed data context (the custom
	/// assembly and type that the connection names), as the SQL editor's completion and the AI assistant read it.
	/// </summary>
	public static class StaticDataContextManager
	{
		/// <summary>The driver's explorer items for the connection's custom data context; null when there is none.</summary>
		public static Task<List<ExplorerItem>> GetStaticSchemaExplorerItemsAsync (Repository repository) => Task.Run (() =>
		{
			var path = repository?.CustomTypeInfo.GetAbsoluteCustomAssemblyPath ();
			if (repository.Driver is not StaticDataContextDriver driver || path == null || repository.CustomTypeName == null) return null;
			var type = Assembly.LoadFrom (path).GetType (repository.CustomTypeName, true);
			return driver.GetSchema (repository, type);
		});
	}
}
