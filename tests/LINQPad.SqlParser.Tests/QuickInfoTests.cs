using SqlParser;
using SqlParser.QuickInfo;
using Xunit;
using static LINQPad.SqlParser.Tests.TestSchema;

namespace LINQPad.SqlParser.Tests;

public class QuickInfoTests
{
	static Task<IdentifierInfo?> Info(DatabaseProvider dialect, string marked)
	{
		var (sql, caret) = At(marked);
		return new SqlQuickInfoService(SqlParserFactory.Create(dialect), Create()).GetQuickInfoAsync(sql, caret);
	}

	[Theory]
	[InlineData(DatabaseProvider.TSql, "SELECT o.Total FROM Ord^ers o", IdentifierKind.Table, "Table: Orders")]
	[InlineData(DatabaseProvider.TSql, "SELECT o.Tot^al FROM Orders o", IdentifierKind.Column, "Column: Total (money) from o")]
	[InlineData(DatabaseProvider.TSql, "SELECT o^.Total FROM Orders o", IdentifierKind.Alias, "Alias for table: Orders")]
	[InlineData(DatabaseProvider.TSql, "DECLARE @id int; SELECT @i^d", IdentifierKind.Variable, "Variable: @id (int)")]
	[InlineData(DatabaseProvider.TSql, "SELECT fnT^ax(1)", IdentifierKind.SchemaFunction, "Function: dbo.fnTax")]
	[InlineData(DatabaseProvider.TSql, "SELECT ROW_NUMBER() OV^ER (ORDER BY Id) FROM Orders", IdentifierKind.Keyword, "Defines a window for window functions.")]
	[InlineData(DatabaseProvider.SQLite, "SELECT c.Na^me FROM Customers c", IdentifierKind.Column, "Column: Name (nvarchar(50)) from c")]
	[InlineData(DatabaseProvider.PostgreSQL, "SELECT no^w()", IdentifierKind.BuiltInFunction, "Returns current date and time.")]
	[InlineData(DatabaseProvider.MySQL, "SELECT COU^NT(*) FROM Orders", IdentifierKind.AggregateFunction, null)]
	[InlineData(DatabaseProvider.Oracle, "SELECT * FROM Orders o WHE^RE o.Id = 1", IdentifierKind.Keyword, null)]
	public async Task Quick_info_resolves_identifier_under_caret(DatabaseProvider dialect, string marked, IdentifierKind kind, string? description)
	{
		var info = await Info(dialect, marked);
		Assert.NotNull(info);
		Assert.Equal(kind, info.Kind);
		if (description != null)
			Assert.Equal(description, info.Description);
	}
}
