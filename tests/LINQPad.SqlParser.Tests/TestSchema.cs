using SqlParser;
using SqlParser.Completion;

namespace LINQPad.SqlParser.Tests;

/// <summary>A small schema (dbo.Orders, dbo.Customers, sales.OrderView, dbo.fnTax) served through SchemaProvider.FromDelegate.</summary>
static class TestSchema
{
	public static ISchemaProvider Create() => SchemaProvider.FromDelegate(
		t => t.Name.ToLowerInvariant() switch
		{
			"orders" => [Col("Id", "int", t), Col("CustomerId", "int", t), Col("Total", "money", t)],
			"customers" => [Col("Id", "int", t), Col("Name", "nvarchar(50)", t)],
			_ => Array.Empty<ColumnReference>()
		},
		schema => new[]
		{
			new TabularSourceInfo { Name = "Orders", Schema = "dbo" },
			new TabularSourceInfo { Name = "Customers", Schema = "dbo" },
			new TabularSourceInfo { Name = "OrderView", Schema = "sales", ObjectType = TabularSourceType.View }
		}.Where(x => schema == null || string.Equals(x.Schema, schema, StringComparison.OrdinalIgnoreCase)).ToArray(),
		schema => [new SchemaFunctionInfo { Name = "fnTax", Schema = "dbo", ReturnType = "money" }]);

	static ColumnReference Col(string name, string type, TableReference table) => new() { Name = name, DataType = type, Table = table };

	/// <summary>Splits "text with ^ caret" into the text and the caret offset (end of text when absent).</summary>
	public static (string Sql, int Caret) At(string marked)
	{
		var caret = marked.IndexOf('^');
		return caret < 0 ? (marked, marked.Length) : (marked.Remove(caret, 1), caret);
	}
}
