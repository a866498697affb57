namespace LINQPad.ExecutionModel;

/// <summary>
/// What a running query asks of the program (Util.Run, Util.OpenSample, a query link, Util.GetPassword for a password
/// that isn't saved): the query process's host (<see cref="QueryProcessAppHost"/>) calls it over the channel, and the
/// program's side (<see cref="QueryHostRelay"/>) hands it to the program's own AppHost.
/// </summary>
interface IQueryHost
{
	void OpenSample (string path, bool run);
	void OpenAndRunQuery (string query, QueryLanguage language, bool closeWhenComplete);
	string RunQuery (string path, QueryResultFormat format, string[] args);
	string PromptForPassword (string name);
}

/// <summary>The program's side of <see cref="IQueryHost"/>: each ProcessClient's channel holds one, under <see cref="ObjectID"/>.</summary>
class QueryHostRelay : IQueryHost
{
	public const int ObjectID = 0;

	public void OpenSample (string path, bool run) => AppHost.Instance.OpenSample (path, run);

	public void OpenAndRunQuery (string query, QueryLanguage language, bool closeWhenComplete) => AppHost.Instance.OpenAndRunQuery (query, language, closeWhenComplete);

	public string RunQuery (string path, QueryResultFormat format, string[] args) => AppHost.Instance.RunQueryAsync (path, format, args).GetAwaiter ().GetResult ();

	public string PromptForPassword (string name) => AppHost.Instance.PromptForPassword (name);
}

/// <summary>The host in a query process: what the query asks of the program goes to it over the channel (and its error comes back).</summary>
class QueryProcessAppHost (ProcessChannel channel) : AppHost
{
	readonly Proxy<IQueryHost> _host = new (channel, QueryHostRelay.ObjectID);

	public override void OpenSample (string path, bool run) => _host.Call (nameof (IQueryHost.OpenSample), path, run);

	public override void OpenAndRunQuery (string query, QueryLanguage language, bool closeWhenComplete) =>
		_host.Call (nameof (IQueryHost.OpenAndRunQuery), query, language, closeWhenComplete);

	public override Task<string> RunQueryAsync (string path, QueryResultFormat format, object[] args) =>
		Task.Run (() => (string)_host.Call (nameof (IQueryHost.RunQuery), path, format, (args ?? []).Select (a => a?.ToString ()).ToArray ()));

	public override string PromptForPassword (string name) => (string)_host.Call (nameof (IQueryHost.PromptForPassword), name);
}
