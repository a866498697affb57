namespace LINQPad.ExecutionModel;

/// <summary>
/// The query server: the host side of a running query in the query process. This is the smallest form that the
/// explorer grid (017 ExplorerGrid) needs; the host's full server is written with RuntimeUIServices. A query's
/// errors go to its error output (standard error here), and a link to a query is handed to the host that opens
/// queries (OpenQueryHandler).
/// </summary>
public class Server
{
	/// <summary>The server of the running query; null when no query runs in this process.</summary>
	public static Server CurrentServer { get; protected set; }

	/// <summary>The driver of the query's data context; null for a query without one.</summary>
	public Extensibility.DataContext.DataContextDriver DataContextDriver { get; set; }

	/// <summary>The host's way of opening a query (text, language, close when complete); null when nothing can open queries.</summary>
	public Action<string, QueryLanguage, bool> OpenQueryHandler { get; set; }

	/// <summary>Reports an error of the query to its output; fatal errors end the query's output with it.</summary>
	public void PostError (Exception ex, bool fatal)
	{
		Console.Error.WriteLine ((fatal ? "Fatal: " : "") + ex);
	}

	/// <summary>Opens a query in the program and runs it (a Hyperlinq to a query).</summary>
	public void OpenAndRunQuery (string query, QueryLanguage language, bool closeWhenComplete)
	{
		if (OpenQueryHandler == null) throw new InvalidOperationException ("This process has no host that can open queries.");
		OpenQueryHandler (query, language, closeWhenComplete);
	}
}
