using SqlParser;
using Xunit;
using static LINQPad.SqlParser.Tests.TestSchema;

namespace LINQPad.SqlParser.Tests;

public class ContextTests
{
	static ParserContext ContextAt(DatabaseProvider dialect, string marked)
	{
		var (sql, caret) = At(marked);
		return SqlParserFactory.Create(dialect).GetContextAtPosition(sql, caret);
	}

	static string Describe(TableReference t) => t.FullyQualifiedName + (t.Alias != null ? " " + t.Alias : "") + ":" + t.SourceType;

	[Fact]
	public void TSql_context_reads_tables_ctes_variables_and_clause()
	{
		var ctx = ContextAt(DatabaseProvider.TSql,
			"DECLARE @min money = 10;\nWITH c (a, b) AS (SELECT Id, Total FROM dbo.Orders)\n" +
			"SELECT * FROM dbo.Orders o JOIN [Sales].[dbo].[Items] AS i ON i.OrderId = o.Id, c CROSS APPLY dbo.fn(o.Id) f\n" +
			"WHERE o.Total > @min AND o.^");
		Assert.Equal(StatementType.Select, ctx.StatementType);
		Assert.Equal(SqlClause.Where, ctx.CurrentClause);
		Assert.Equal("o", ctx.TableQualifier);
		Assert.Equal(
			["c:CommonTableExpression", "dbo.Orders:Table", "dbo.Orders o:Table", "Sales.dbo.Items i:Table", "dbo.fn f:TableValuedFunction"],
			ctx.AvailableTables.Select(Describe));
		Assert.Equal(["a", "b"], ctx.AvailableTables[0].ExposedColumns);
		Assert.Equal("@min", Assert.Single(ctx.AvailableVariables).Name);

		var derived = ContextAt(DatabaseProvider.TSql, "SELECT d.^ FROM (SELECT Id, Name AS CustomerName FROM Customers) d");
		var table = derived.AvailableTables.Single(t => t.Alias == "d");
		Assert.Equal(TableSourceType.DerivedTable, table.SourceType);
		Assert.Equal(["Id", "CustomerName"], table.ExposedColumns);
	}

	[Fact]
	public void TSql_context_reads_exec_trigger_and_function_call()
	{
		var exec = ContextAt(DatabaseProvider.TSql, "EXEC @rc = dbo.GetOrders @id = 1, ^");
		Assert.Equal(StatementType.Execute, exec.StatementType);
		Assert.Equal("GetOrders", exec.ExecuteContext!.ProcedureName);
		Assert.Equal("dbo", exec.ExecuteContext.Schema);
		Assert.True(exec.ExecuteContext.IsExpectingParameters);

		var trigger = ContextAt(DatabaseProvider.TSql, "CREATE TRIGGER dbo.trg ON dbo.Orders AFTER INSERT, UPDATE AS\nSELECT * FROM ^");
		Assert.True(trigger.IsInTriggerBody);
		Assert.Equal("trg", trigger.TriggerContext!.TriggerName);
		Assert.Equal(["inserted:TriggerPseudoTable", "deleted:TriggerPseudoTable"], trigger.AvailableTables.Select(Describe));

		var call = ContextAt(DatabaseProvider.TSql, "SELECT SUBSTRING(Name, 1, ^) FROM Customers");
		Assert.Equal("SUBSTRING", call.FunctionCallContext!.FunctionName);
		Assert.Equal(2, call.FunctionCallContext.ParameterIndex);

		var proc = ContextAt(DatabaseProvider.TSql, "CREATE PROCEDURE dbo.p @a int, @b varchar(10) AS\nBEGIN\n  SELECT * FROM Orders WHERE Id = ^\nEND");
		Assert.Equal(["@a:int", "@b:varchar(10)"], proc.AvailableVariables.Select(v => v.Name + ":" + v.DataType));
	}

	[Fact]
	public void TSql_columns_are_unbracketed_without_wildcards_or_operator_aliases()
	{
		var select = ContextAt(DatabaseProvider.TSql, "SELECT [o].[Name], o.* FROM Orders o WHERE ^");
		Assert.Equal(["o.Name"], select.AvailableColumns.Select(c => c.Table?.Name + "." + c.Name).Distinct());

		var update = ContextAt(DatabaseProvider.TSql, "UPDATE Orders SET Total = 0 WHERE ^");
		Assert.Null(Assert.Single(update.AvailableColumns).Alias);
	}

	[Fact]
	public void TSql_column_aliases_are_no_columns_and_each_column_comes_once()
	{
		var ctx = ContextAt(DatabaseProvider.TSql, "SELECT c AS x, t.d y FROM t WHERE ^");
		Assert.Equal(["c", "t.d"], ctx.AvailableColumns.Select(c => (c.Table != null ? c.Table.Name + "." : "") + c.Name));
	}

	[Theory]
	[InlineData("EXEC dbo.GetOrders\n  @id = 1,\n  ^", "dbo", "GetOrders", true)]
	[InlineData("EXEC dbo.[Get Or^", "dbo", "Get Or", false)]
	[InlineData("EXEC Sales.dbo.GetOrders ^", "dbo", "GetOrders", true)]
	[InlineData("EXEC dbo .GetOr^", "dbo", "GetOr", false)]
	public void TSql_exec_context_reads_procedure_name(string marked, string schema, string procedure, bool expectingParameters)
	{
		var exec = ContextAt(DatabaseProvider.TSql, marked).ExecuteContext!;
		Assert.Equal(schema, exec.Schema);
		Assert.Equal(procedure, exec.ProcedureName);
		Assert.Equal(expectingParameters, exec.IsExpectingParameters);
		Assert.Equal(!expectingParameters, exec.IsCursorInProcedureName);
	}

	[Fact]
	public void TSql_function_call_context_reads_left()
	{
		Assert.Equal("LEFT", ContextAt(DatabaseProvider.TSql, "SELECT LEFT(Name, ^) FROM Customers").FunctionCallContext!.FunctionName);
	}

	[Fact]
	public void SQLite_and_PostgreSQL_contexts_read_ctes_derived_tables_and_joins()
	{
		var sqlite = ContextAt(DatabaseProvider.SQLite, "WITH c(x) AS (SELECT 1) SELECT o.Id FROM main.Orders o JOIN c ON 1 = 1 WHERE o.^");
		Assert.Equal(SqlClause.Where, sqlite.CurrentClause);
		Assert.Equal(["c:CommonTableExpression", "main.Orders o:Table"], sqlite.AvailableTables.Select(Describe));
		Assert.False(sqlite.IsInSubquery);

		var sqliteSub = ContextAt(DatabaseProvider.SQLite, "SELECT * FROM Orders WHERE CustomerId IN (SELECT Id FROM Customers WHERE ^)");
		Assert.True(sqliteSub.IsInSubquery);

		var pg = ContextAt(DatabaseProvider.PostgreSQL, "SELECT d.n, o.total FROM (SELECT id, name AS n FROM customers) d JOIN public.orders AS o ON o.customer_id = d.id WHERE d.^");
		Assert.Equal(StatementType.Select, pg.StatementType);
		Assert.Equal("d", pg.TableQualifier);
		Assert.Contains(pg.AvailableTables, t => t.Alias == "d" && t.SourceType == TableSourceType.DerivedTable && t.ExposedColumns!.SequenceEqual(["id", "n"]));
		Assert.Contains(pg.AvailableTables, t => t.Name == "orders" && t.Schema == "public" && t.Alias == "o");

		var pgCte = ContextAt(DatabaseProvider.PostgreSQL, "WITH big (k, v) AS (SELECT id, total FROM orders) UPDATE orders SET total = 0 WHERE ^id IN (SELECT k FROM big)");
		Assert.Equal(StatementType.Update, pgCte.StatementType);
		Assert.Contains(pgCte.AvailableTables, t => t.Name == "big" && t.ExposedColumns!.SequenceEqual(["k", "v"]));
	}

	[Theory]
	[InlineData(DatabaseProvider.PostgreSQL, "SELECT * FROM a, b WHERE ^", "a:Table, b:Table")]
	[InlineData(DatabaseProvider.SQLite, "SELECT * FROM a, b WHERE ^", "a:Table, b:Table")]
	[InlineData(DatabaseProvider.PostgreSQL, "SELECT * FROM \"s\".\"t\" WHERE ^", "s.t:Table")]
	[InlineData(DatabaseProvider.PostgreSQL, "SELECT * FROM \"a\", b \"x\", c WHERE ^", "a:Table, b x:Table, c:Table")]
	[InlineData(DatabaseProvider.SQLite, "SELECT * FROM \"s\".\"t\" WHERE ^", "s.t:Table")]
	[InlineData(DatabaseProvider.SQLite, "SELECT * FROM \"a\", b \"x\", c WHERE ^", "a:Table, b x:Table, c:Table")]
	[InlineData(DatabaseProvider.PostgreSQL, "SELECT extract(year FROM created_at), substring(upper(name) FROM 2) FROM t WHERE ^", "t:Table")]
	public void Text_pass_adds_only_the_tables_named(DatabaseProvider dialect, string marked, string expected)
		=> Assert.Equal(expected, string.Join(", ", ContextAt(dialect, marked).AvailableTables.Select(Describe)));

	[Theory]
	[InlineData("SELECT * FROM Orders^", false, 0)]
	[InlineData("SELECT * FROM (SELECT Id FROM Orders) a WHERE a.^", false, 0)]
	[InlineData("DELETE FROM Orders WHERE Id IN (SELECT I^d FROM Customers)", true, 1)]
	public void SQLite_subquery_flag_and_depth_follow_the_cursor(string marked, bool inSubquery, int depth)
	{
		var ctx = ContextAt(DatabaseProvider.SQLite, marked);
		Assert.Equal(inSubquery, ctx.IsInSubquery);
		Assert.Equal(depth, ctx.SubqueryDepth);
	}

	[Theory]
	[InlineData(DatabaseProvider.PostgreSQL, "SELECT updated_at FROM t WHERE ^", SqlClause.Where)]
	[InlineData(DatabaseProvider.PostgreSQL, "SELECT * FROM t ORDER BY a OFFSET ^", SqlClause.OrderBy)]
	[InlineData(DatabaseProvider.SQLite, "SELECT created FROM t WHERE ^", SqlClause.Where)]
	[InlineData(DatabaseProvider.SQLite, "SELECT * FROM t LIMIT 1 OFFSET ^", SqlClause.OrderBy)]
	public void Keywords_inside_words_do_not_count(DatabaseProvider dialect, string marked, SqlClause clause)
	{
		var ctx = ContextAt(dialect, marked);
		Assert.Equal(StatementType.Select, ctx.StatementType);
		Assert.Equal(clause, ctx.CurrentClause);
	}

	[Theory]
	[InlineData(DatabaseProvider.TSql, "SELECT * FROM Orders WHERE", true)]
	[InlineData(DatabaseProvider.TSql, "SELECT * FROM Orders WHERE Id = = 1", false)]
	[InlineData(DatabaseProvider.SQLite, "SELECT * FROM", true)]
	[InlineData(DatabaseProvider.SQLite, "SELECT FROM WHERE x", false)]
	[InlineData(DatabaseProvider.PostgreSQL, "DELETE FROM orders WHERE id = 1 AND", true)]
	[InlineData(DatabaseProvider.PostgreSQL, "SELECT * FROM orders ORDER total DESC", false)]
	public void Syntax_errors_come_back_as_parse_errors(DatabaseProvider dialect, string sql, bool incomplete)
	{
		var result = SqlParserFactory.Create(dialect).Parse(sql);
		Assert.False(result.IsSuccess);
		Assert.NotEmpty(result.Errors);
		Assert.Equal(incomplete, result.IsIncomplete);
		Assert.All(result.Errors, e => Assert.Equal(1, e.Line));
	}

	[Theory]
	[InlineData(DatabaseProvider.TSql, "SELECT o.Id, c.Name FROM dbo.Orders o LEFT JOIN Customers c ON c.Id = o.CustomerId WHERE o.Total > 10 ORDER BY c.Name;\nUPDATE Orders SET Total = 0 WHERE Id = 1")]
	[InlineData(DatabaseProvider.SQLite, "INSERT INTO log (msg) SELECT name FROM customers WHERE id > 3; DELETE FROM log WHERE msg LIKE 'x%'")]
	[InlineData(DatabaseProvider.PostgreSQL, "SELECT c.name, count(*) FROM customers c JOIN orders o ON o.customer_id = c.id GROUP BY c.name HAVING count(*) > 1; INSERT INTO t (a) VALUES (1) RETURNING a")]
	public void Complete_statements_parse_without_errors(DatabaseProvider dialect, string sql)
	{
		var result = SqlParserFactory.Create(dialect).Parse(sql);
		Assert.True(result.IsSuccess, string.Join("; ", result.Errors.Select(e => e.Message)));
		Assert.NotNull(result.SyntaxTree);
	}
}
