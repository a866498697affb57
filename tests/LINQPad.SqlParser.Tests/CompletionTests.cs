using SqlParser;
using SqlParser.Completion;
using Xunit;
using static LINQPad.SqlParser.Tests.TestSchema;

namespace LINQPad.SqlParser.Tests;

public class CompletionTests
{
	static async Task<IReadOnlyList<CompletionItem>> Complete(DatabaseProvider dialect, string marked)
	{
		var (sql, caret) = At(marked);
		var result = await new SqlCompletionService(SqlParserFactory.Create(dialect), Create()).GetCompletionsAsync(sql, caret);
		return result.Items;
	}

	static string[] Labels(IEnumerable<CompletionItem> items, CompletionItemKind kind) => items.Where(i => i.Kind == kind).Select(i => i.Label).ToArray();

	[Fact]
	public async Task TSql_completes_tables_columns_variables_functions_and_keywords()
	{
		var tables = await Complete(DatabaseProvider.TSql, "WITH recent AS (SELECT Id, Total FROM Orders) SELECT * FROM ^");
		Assert.Equal(["recent", "Orders", "Customers"], Labels(tables, CompletionItemKind.Table));
		Assert.Contains(tables, i => i.Kind == CompletionItemKind.View && i.InsertText == "sales.OrderView");
		var typing = await Complete(DatabaseProvider.TSql, "WITH recent AS (SELECT Id, Total FROM Orders) SELECT * FROM rec^");
		Assert.Equal(["recent", "Orders", "Customers"], Labels(typing, CompletionItemKind.Table));

		var columns = await Complete(DatabaseProvider.TSql, "SELECT * FROM Orders o JOIN Customers c ON c.Id = o.CustomerId WHERE c.^");
		Assert.Equal(["Id", "Name"], Labels(columns, CompletionItemKind.Column));
		Assert.Equal(columns.Count, Labels(columns, CompletionItemKind.Column).Length);

		var cteColumns = await Complete(DatabaseProvider.TSql, "WITH recent AS (SELECT Id, Total AS Amount FROM Orders) SELECT r.^ FROM recent r");
		Assert.Equal(["Id", "Amount"], Labels(cteColumns, CompletionItemKind.Column));

		var variables = await Complete(DatabaseProvider.TSql, "DECLARE @id int, @name nvarchar(20);\nSELECT * FROM Orders WHERE Id = @^");
		Assert.Equal(["@id", "@name"], Labels(variables, CompletionItemKind.Variable));
		Assert.Equal(2, variables.Count);

		var selectList = await Complete(DatabaseProvider.TSql, "SELECT To^ FROM Orders");
		Assert.Equal("Total", selectList[0].Label);
		Assert.Contains(selectList, i => i.Kind == CompletionItemKind.ScalarFunction && i.Label == "fnTax");
		Assert.Contains(selectList, i => i.Kind == CompletionItemKind.AggregateFunction && i.Label == "COUNT");

		var keywords = await Complete(DatabaseProvider.TSql, "SELECT * FROM Orders o WH^");
		Assert.Equal("WHERE", keywords[0].Label);
		Assert.All(keywords, i => Assert.Equal(CompletionItemKind.Keyword, i.Kind));
	}

	[Theory]
	[InlineData(DatabaseProvider.SQLite)]
	[InlineData(DatabaseProvider.PostgreSQL)]
	[InlineData(DatabaseProvider.MySQL)]
	[InlineData(DatabaseProvider.Oracle)]
	public async Task Other_dialects_complete_tables_after_join_and_alias_columns(DatabaseProvider dialect)
	{
		var tables = await Complete(dialect, "SELECT * FROM Orders o JOIN ^");
		Assert.Equal(["Orders", "Customers"], Labels(tables, CompletionItemKind.Table));

		var columns = await Complete(dialect, "SELECT * FROM Orders o JOIN Customers c ON c.Id = o.CustomerId WHERE o.^");
		Assert.Equal(["Id", "CustomerId", "Total"], columns.Select(i => i.Label));

		var expression = await Complete(dialect, "SELECT ^ FROM Customers");
		Assert.Contains(expression, i => i.Kind == CompletionItemKind.Column && i.Label == "Name");
		Assert.Contains(expression, i => i.Kind is CompletionItemKind.ScalarFunction or CompletionItemKind.AggregateFunction && i.Label.Equals("max", StringComparison.OrdinalIgnoreCase));
	}

	[Theory]
	[InlineData(DatabaseProvider.TSql, "")]
	[InlineData(DatabaseProvider.SQLite, "")]
	[InlineData(DatabaseProvider.PostgreSQL, "qq zz ((( ^")]
	[InlineData(DatabaseProvider.TSql, "blah blah ^")]
	[InlineData(DatabaseProvider.MySQL, "^SELECT")]
	public async Task Empty_or_nonsense_input_gives_statement_keywords(DatabaseProvider dialect, string marked)
	{
		var items = await Complete(dialect, marked);
		Assert.Contains(items, i => i.Kind == CompletionItemKind.Keyword && i.Label == "SELECT");
	}

	[Fact]
	public async Task Schema_qualifier_and_insert_column_list_and_strings()
	{
		// "dbo." in FROM lists that schema's tables, inserted without the schema.
		var schemaTables = await Complete(DatabaseProvider.TSql, "SELECT * FROM dbo.^");
		Assert.Equal(["Orders", "Customers"], schemaTables.Select(i => i.InsertText));

		// A schema table not in the query still gives its columns after "Customers.".
		var unqualified = await Complete(DatabaseProvider.TSql, "SELECT Customers.^");
		Assert.Equal(["Id", "Name"], unqualified.Select(i => i.Label));

		var insertColumns = await Complete(DatabaseProvider.TSql, "INSERT INTO Orders (^");
		Assert.Equal(["Id", "CustomerId", "Total"], insertColumns.Select(i => i.Label));

		Assert.Empty(await Complete(DatabaseProvider.TSql, "SELECT * FROM Orders WHERE Name = 'abc ^"));
		Assert.Empty(await Complete(DatabaseProvider.PostgreSQL, "SELECT 1 -- FROM ^"));
	}

	[Theory]
	[InlineData(DatabaseProvider.TSql)]
	[InlineData(DatabaseProvider.SQLite)]
	[InlineData(DatabaseProvider.PostgreSQL)]
	public async Task Star_cte_under_an_alias_gives_its_source_table_columns(DatabaseProvider dialect)
	{
		var items = await Complete(dialect, "WITH c AS (SELECT * FROM Orders) SELECT x.^ FROM c x");
		Assert.Equal(["Id", "CustomerId", "Total"], items.Select(i => i.Label));
	}

	[Fact]
	public async Task On_is_not_offered_again_after_on()
	{
		var items = await Complete(DatabaseProvider.TSql, "SELECT * FROM Orders o JOIN Customers c ON ^");
		Assert.DoesNotContain(items, i => i.Kind == CompletionItemKind.Keyword && i.Label == "ON");
	}

	[Fact]
	public async Task Extract_argument_is_not_a_table_position()
	{
		var items = await Complete(DatabaseProvider.PostgreSQL, "SELECT EXTRACT(YEAR FROM ^");
		Assert.DoesNotContain(items, i => i.Kind == CompletionItemKind.Table);
		Assert.Contains(items, i => i.Label == "now");
	}
}
