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
