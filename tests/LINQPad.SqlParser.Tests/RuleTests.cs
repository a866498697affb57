using SqlParser;
using SqlParser.Core;
using SqlParser.Providers.TSql;
using Xunit;

namespace LINQPad.SqlParser.Tests;

public class RuleTests
{
	[Theory]
	[InlineData("SELECT 1 -- FROM t;\nFROM x", "SELECT 1           \nFROM x")]
	[InlineData("SELECT /* a /* b */ c */ 1", "SELECT                   1")]
	[InlineData("SELECT '--no' AS [x--y] /* open", "SELECT '--no' AS [x--y]        ")]
	public void Comment_stripper_blanks_comments_and_keeps_offsets(string sql, string expected)
	{
		var stripped = SqlCommentStripper.Strip(sql);
		Assert.Equal(expected, stripped);
		Assert.Equal(sql.Length, stripped.Length);
	}

	[Theory]
	[InlineData("IF @x = 1 SELECT 1 ELSE ^dbo.GetUser 5", StatementType.Execute)]
	[InlineData("SELECT 1;\nGO\n^dbo.GetUser @id = 1", StatementType.Execute)]
	[InlineData("DECLARE @x int; SET @x = 1; UPD^", StatementType.Execute)]
	[InlineData("INSERT INTO t SELECT a^", StatementType.Insert)]
	[InlineData("SELECT CASE WHEN a = 1 THEN 1 ELSE 2 END FROM t WHERE ^", StatementType.Select)]
	[InlineData("IF @x = 1 SELECT [Case] FROM t ELSE INSERT INTO t SELECT a^", StatementType.Insert)]
	public void Statement_detection_starts_after_the_boundary(string marked, StatementType expected)
	{
		var (sql, caret) = TestSchema.At(marked);
		Assert.Equal(expected, TSqlTextBasedStatementDetector.Detect(sql, caret));
	}

	[Theory]
	[InlineData("[Sales].[dbo].[Order Items]", new[] { "Sales", "dbo", "Order Items" })]
	[InlineData("db..Orders", new[] { "db", "Orders" })]
	[InlineData("\"my.schema\".t", new[] { "my.schema", "t" })]
	public void Full_table_names_split_outside_quotes(string name, string[] parts)
		=> Assert.Equal(parts, TSqlParseTreeUtilities.ParseFullTableName(name));

	[Theory]
	[InlineData("SELECT * FROM a JOIN b ON a.x = b.x", "a, b")]
	[InlineData("INSERT INTO t (x) VALUES (1)", "t")]
	[InlineData("SELECT * FROM a, dbo.fn(1, 2) f", "a, dbo.fn f")]
	[InlineData("WITH a AS (SELECT 1 x UNION ALL SELECT 2), b AS (SELECT 3) SELECT * FROM a", "a, b")]
	[InlineData("SELECT * FROM a UNION SELECT * FROM b", "a, b")]
	public void Text_tables_are_read_from_from_join_insert_and_with(string sql, string expected)
		=> Assert.Equal(expected, string.Join(", ", TSqlTextPatternTableExtractor.ExtractTablesFromSqlText(sql).Select(t => t.FullyQualifiedName + (t.Alias != null ? " " + t.Alias : ""))));

	[Theory]
	[InlineData("ALTER TRIGGER t ON o AFTER INSERT AS\nCREATE TABLE #x (i int); SELECT * FROM ", false, TriggerOperation.Insert, true)]
	[InlineData("CREATE TRIGGER t ON o AFTER INSERT AS\nDELETE FROM ", true, TriggerOperation.Insert, true)]
	[InlineData("CREATE TRIGGER t ON o WITH EXECUTE AS OWNER AFTER INSERT AS\nSELECT * FROM ", true, TriggerOperation.Insert, true)]
	public void Trigger_header_is_read_before_the_body(string sql, bool isCreate, TriggerOperation operations, bool inBody)
	{
		var trigger = TSqlTriggerContextExtractor.Extract(sql, sql.Length)!;
		Assert.Equal((isCreate, operations, inBody), (trigger.IsCreate, trigger.Operations, trigger.IsInTriggerBody));
	}

	[Theory]
	[InlineData("SELECT a FROM t WHERE b", SqlClause.Where)]
	[InlineData("SELECT a FROM t WHERE b IN (SELECT c FROM u ORDER BY ", SqlClause.OrderBy)]
	[InlineData("SELECT ROW_NUMBER() OVER (PARTITION BY ", SqlClause.Partition)]
	[InlineData("SELECT a -- FROM t\n, ", SqlClause.Select)]
	public void Text_clause_detection_takes_the_last_clause_keyword(string sql, SqlClause expected)
		=> Assert.Equal(expected, TSqlClauseDetector.Instance.DetectFromText(sql, sql.Length));
}
