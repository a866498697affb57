using System.Reflection;
using LINQPad.Extensibility.DataContext;

namespace LINQPad.ExecutionModel;

/// <summary>Keeps, per connection, the data context last built for it.</summary>
public class DataContextManager
{
	static readonly Dictionary<Repository, DataContextManager> _managers = new ();

	public readonly Repository Repository;

	/// <summary>The data context last built for the connection, or null.</summary>
	public DataContextInfo CurrentDataContext { get; set; }

	DataContextManager (Repository repository) => Repository = repository;

	/// <summary>
	/// The connection's typed data context (which the queries over it compile against): the current one, else one
	/// that the connection's dynamic driver builds from the database's schema now (null for other drivers).
	/// </summary>
	public async Task<DataContextInfo> GetDataContextInfo ()
	{
		if (CurrentDataContext != null || Repository.Driver is not DynamicDataContextDriver driver) return CurrentDataContext;
		var name = new AssemblyName ("TypedDataContext_" + IO.TempFileRef.GetRandomName (8));
#pragma warning disable SYSLIB0044
		name.CodeBase = Path.Combine (Settings.TempFolder, "DataContexts", name.Name + ".dll");
		Directory.CreateDirectory (Path.GetDirectoryName (name.CodeBase));
		string ns = "LINQPad.User", typeName = "TypedDataContext";
		var schema = await Task.Run (() => driver.GetSchemaAndBuildAssembly (Repository, name, ref ns, ref typeName)).ConfigureAwait (false);
		return CurrentDataContext = new DataContextInfo { AssemblyPath = name.CodeBase, TypeName = ns + "." + typeName, DataContextNamespace = ns, Schema = schema };
#pragma warning restore SYSLIB0044
	}

	public static DataContextManager Get (Repository repository)
	{
		lock (_managers)
		{
			if (!_managers.TryGetValue (repository, out var m))
				_managers[repository] = m = new DataContextManager (repository);
			return m;
		}
	}
}
