using LINQPad.LanguageServices;
using LINQPad.UI;
using SqlParser.Completion;

namespace LINQPad.GUI.Tests;

public class SqlCompletionTests
{
	static async Task<string[]> Complete (EditorServices services, string sql, CompletionItemKind kind)
	{
		var result = await services.GetCompletionsAsync (sql.Replace ("^", ""), sql.IndexOf ('^'));
		return result.Items.Where (i => i.Kind == kind).Select (i => i.Label).ToArray ();
	}

	/// <summary>
	/// A SQL query over a SQLite connection of the EF Core driver: the query editor's services (with the schema provider
	/// that reads the explorer tree the driver builds, and the connection's dialect) offer its tables after FROM, and a
	/// table's columns after "alias." as a typed '.' asks them (QueryEditor hands typed text to the services'
	/// NotifyTextChangedLate behind the licence check, which opens the list at the caret).
	/// </summary>
	[Fact]
	public async Task Completion_offers_the_connections_tables_and_columns ()
	{
		var cx = QueryRunTests.SqliteConnection ("create table author (id integer primary key, name text not null); create table book (id integer primary key, title text, author_id int references author(id)); create view long_books as select title from book;");
		var query = new QueryCore { QueryKind = ScriptLanguage.SQL, Repository = cx };
		var services = EditorServices.Create (EditorLanguage.TSQLForCSharp, new EditorServiceOptions
			{ SchemaProvider = new DynamicSchemaProvider (query), GetDatabaseDialect = () => query.Repository?.GetDialect () });

		Assert.Equal (["author", "book"], (await Complete (services, "SELECT * FROM ^", CompletionItemKind.Table)).Order ());
		Assert.Equal (["long_books"], await Complete (services, "SELECT * FROM ^", CompletionItemKind.View));
		Assert.Equal (["author_id", "id", "title"], (await Complete (services, "SELECT b.^ FROM book b JOIN author a ON a.id = b.author_id", CompletionItemKind.Column)).Order ());
		Assert.Equal (["id", "name"], (await Complete (services, "SELECT * FROM book b JOIN author a ON a.^", CompletionItemKind.Column)).Order ());
	}

	/// <summary>
	/// The query's connection changes (as Use Selected Connection changes it): the schema provider that the editor's
	/// services keep offers the new connection's tables.
	/// </summary>
	[Fact]
	public async Task Completion_follows_the_querys_connection ()
	{
		var query = new QueryCore { QueryKind = ScriptLanguage.SQL, Repository = QueryRunTests.SqliteConnection ("create table author (id integer primary key);") };
		var services = EditorServices.Create (EditorLanguage.TSQLForCSharp, new EditorServiceOptions { SchemaProvider = new DynamicSchemaProvider (query) });
		Assert.Equal (["author"], await Complete (services, "SELECT * FROM ^", CompletionItemKind.Table));

		query.Repository = QueryRunTests.SqliteConnection ("create table publisher (id int primary key);");
		Assert.Equal (["publisher"], await Complete (services, "SELECT * FROM ^", CompletionItemKind.Table));
	}
}
