using LINQPad.Drivers.Tests;
using LINQPad.Extensibility.DataContext;
using LINQPad.UI;

namespace LINQPad.GUI.Tests;

/// <summary>
/// The connections explorer: a connection's node, on first expanding (RepositoryNode.OnExpanded; WPF, followed through the
/// code), gets a node (ExplorerItemNode: text, tooltip, icon kind, drag text, child nodes) for each item that
/// DynamicSchemaProvider.GetSchemaAsync fetches, the fetch that the query editor's SQL completion makes.
/// </summary>
public class ExplorerSchemaTests
{
	static ExplorerItem Find (IEnumerable<ExplorerItem> items, string text) =>
		items.FirstOrDefault (i => i.Text == text) ?? items.SelectMany (i => i.Children ?? []).First (i => i.Text == text);

	/// <summary>A SQLite file's items: tables with their columns and relations, and a view.</summary>
	[Fact]
	public async Task A_connections_node_gets_its_tables_columns_views_and_relations ()
	{
		var sqlite = await DynamicSchemaProvider.GetSchemaAsync (QueryRunTests.SqliteConnection ("create table author (id integer primary key, name text not null); create table book (id integer primary key, title text, author_id int references author(id)); create view long_books as select title from book;"));
		var books = Find (sqlite, "Books");
		Assert.Equal ((ExplorerIcon.Table, "Books", "book"), (books.Icon, books.DragText, books.ToolTipText));
		Assert.Equal (["Id (long)", "Title (string)", "Author_id (long?)", "Author"], books.Children.Select (c => c.Text));
		var author = Find (books.Children, "Author");
		Assert.Equal ((ExplorerIcon.ManyToOne, "Author"), (author.Icon, author.DragText));
		Assert.Equal (ExplorerIcon.OneToMany, Find (Find (sqlite, "Authors").Children, "Books").Icon);
		var view = Find (Find (sqlite, "Views").Children, "Long_books");
		Assert.Equal ((ExplorerIcon.View, "Long_books.AsNoTracking()", "Title (string)"), (view.Icon, view.DragText, Assert.Single (view.Children).Text));
	}

	/// <summary>A connection that can't be opened gives one error item with the error's text (and SQL completion no tables).</summary>
	[Fact]
	public async Task A_connection_that_cant_be_opened_gives_its_error_item ()
	{
		var cx = Databases.PostgresConnection ("postgres", "wrong password");
		var error = Assert.Single (await DynamicSchemaProvider.GetSchemaAsync (cx));
		Assert.Equal (ExplorerIcon.ConnectionError, error.Icon);
		Assert.Contains ("password authentication failed", error.Text);
		Assert.Empty (await new DynamicSchemaProvider (new QueryCore { Repository = cx }).GetTabularSourcesAsync ());
	}
}
