using SqlParser;
using SqlParser.Completion;
using SqlParser.Providers.MySQL;
using SqlParser.Providers.Oracle;
using SqlParser.Providers.PostgreSQL;
using SqlParser.Providers.SQLite;
using SqlParser.Providers.TSql;
using Xunit;

namespace LINQPad.SqlParser.Tests;

public class EscapingAndCatalogueTests
{
	[Theory]
	[InlineData(DatabaseProvider.TSql, "Order Details", "[Order Details]", "select")]
	[InlineData(DatabaseProvider.TSql, "a]b", "[a]]b]", "TABLE")]
	[InlineData(DatabaseProvider.SQLite, "my col", "\"my col\"", "group")]
	[InlineData(DatabaseProvider.PostgreSQL, "OrderId", "\"OrderId\"", "user")]
	[InlineData(DatabaseProvider.MySQL, "select", "`select`", "INTERVAL")]
	[InlineData(DatabaseProvider.Oracle, "name", "\"name\"", "LEVEL")]
	public void Escaping_follows_the_dialect(DatabaseProvider dialect, string name, string escaped, string reserved)
	{
		var parser = SqlParserFactory.Create(dialect);
		Assert.True(parser.RequiresEscaping(name));
		Assert.Equal(escaped, parser.EscapeIdentifier(name));
		Assert.Equal(escaped, parser.EscapeIfNeeded(name));
		Assert.True(parser.IsReservedKeyword(reserved));
		Assert.True(parser.RequiresEscaping(reserved));
		Assert.False(parser.IsReservedKeyword("Customers"));
		Assert.Equal(dialect == DatabaseProvider.Oracle ? "CUSTOMERS" : "customers", parser.EscapeIfNeeded(dialect == DatabaseProvider.Oracle ? "CUSTOMERS" : "customers"));
	}

	public static TheoryData<IBuiltInFunctionsProvider, string, BuiltInFunctionCategory> Catalogues => new()
	{
		{ TSqlBuiltInFunctionsProvider.Instance, "DATEADD", BuiltInFunctionCategory.DateTime },
		{ SQLiteBuiltInFunctionsProvider.Instance, "group_concat", BuiltInFunctionCategory.Aggregate },
		{ PostgreSQLBuiltInFunctionsProvider.Instance, "string_agg", BuiltInFunctionCategory.Aggregate },
		{ MySQLBuiltInFunctionsProvider.Instance, "DATE_FORMAT", BuiltInFunctionCategory.DateTime },
		{ OracleBuiltInFunctionsProvider.Instance, "NVL", BuiltInFunctionCategory.Null },
	};

	[Theory]
	[MemberData(nameof(Catalogues))]
	public void Built_in_catalogues_list_dialect_functions(IBuiltInFunctionsProvider catalogue, string function, BuiltInFunctionCategory category)
	{
		var all = catalogue.GetAll();
		Assert.True(all.Count > 100);
		Assert.Contains(catalogue.GetByCategory(category), f => f.Name == function);
		Assert.All(all, f => Assert.False(string.IsNullOrEmpty(f.ReturnType)));
	}
}
