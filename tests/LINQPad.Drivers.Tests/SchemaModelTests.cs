using LINQPad.Drivers.Postgres;
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;

namespace LINQPad.Drivers.Tests;

/// <summary>The naming and relationship rules of Database.Populate that the typed data context rests on, and helpers the readers use.</summary>
public class SchemaModelTests
{
	static Column Col (string table, string name, Type type, bool key = false, string schema = "") =>
		new Column { SchemaName = schema, ObjectName = table, ColumnName = name, ClrType = type, IsKey = key, SqlType = new DbTypeInfo ("x", type) };

	static ColumnAssociation Fk (string name, string child, string childCol, string parent, string parentCol) =>
		new ColumnAssociation { RelationshipName = name, ChildTable = child, ChildColumn = childCol, ParentTable = parent, ParentColumn = parentCol };

	static readonly Column[] Columns =
	[
		Col ("order_line", "id", typeof (int), key: true), Col ("order_line", "order_line", typeof (string)),
		Col ("order_line", "ship_from_id", typeof (int)), Col ("order_line", "ship_to_id", typeof (int)),
		Col ("address", "id", typeof (int), key: true), Col ("address", "parent_id", typeof (int)),
		Col ("category", "id", typeof (int), key: true, schema: "sales"),
	];

	static readonly ColumnAssociation[] Fks =
	[
		Fk ("fk_from", "order_line", "ship_from_id", "address", "id"),
		Fk ("fk_to", "order_line", "ship_to_id", "address", "id"),
		Fk ("fk_parent", "address", "parent_id", "address", "id"),
	];

	[Fact]
	public void Naming_SnakeCasePluralsSchemasAndClashes ()
	{
		var db = new Database (new DynamicSchemaOptions { ConvertUnderscoresToPascal = true }, Columns, Fks);

		var line = (Table)db.Objects["OrderLine"];
		Assert.Equal ("OrderLines", line.PropertyName);
		// A column may not share its class's name
		Assert.Equal (["Id", "OrderLine_", "ShipFromId", "ShipToId"], line.Columns.Values.Select (c => c.PropertyName));
		Assert.Equal ("Sales_Categories", db.Objects["Sales_Category"].PropertyName);

		// Two keys to the same parent: each reference is named from its column, each collection after it
		Assert.Equal (["ShipFrom", "ShipTo"], line.ParentRelations.Select (r => r.PropNameForChild));
		var address = (Table)db.Objects["Address"];
		Assert.Equal (["OrderLines", "OrderLinesByShipToId", "Addresses"], address.ChildRelations.Select (r => r.PropNameForParent));
		// Self-reference
		Assert.Equal ("Parent", address.ParentRelations.Single ().PropNameForChild);
	}

	[Fact]
	public void Naming_OptionsOff ()
	{
		var db = new Database (new DynamicSchemaOptions { NoPluralization = true, NoCapitalization = true }, Columns, Fks);
		var line = db.Objects["order_line"];
		Assert.Equal ("order_line", line.PropertyName);
		Assert.Equal (["id", "order_line_", "ship_from_id", "ship_to_id"], line.Columns.Values.Select (c => c.PropertyName));
	}

	[Fact]
	public void Relationships_OneToOneAndKeylessParents ()
	{
		var cols = new[] { Col ("person", "id", typeof (int), key: true), Col ("passport", "person_id", typeof (int), key: true), Col ("log", "person_id", typeof (int)), Col ("note", "log_id", typeof (int)) };
		var db = new Database (new DynamicSchemaOptions (), cols, [Fk ("a", "passport", "person_id", "person", "id"), Fk ("b", "note", "log_id", "log", "person_id")]);

		var rel = ((Table)db.Objects["Person"]).ChildRelations.Single ();
		Assert.True (rel.IsOneToOne);
		Assert.Equal (("Passport", "Person"), (rel.PropNameForParent, rel.PropNameForChild));
		// log has no key, so it can't be the parent of a relationship in the typed data context
		Assert.Empty (((Table)db.Objects["Log"]).ChildRelations);
	}

	[Fact]
	public void TypeNamesAndAnonymousTypes ()
	{
		Assert.Equal ("global::System.Collections.Generic.List<string>", typeof (List<string>).ToCSharpTypeName ());
		Assert.Equal ("int?", typeof (int?).ToCSharpTypeName ());
		Assert.Equal ("List<int?>", DataContextDriver.FormatTypeName (typeof (List<int?>), false));
		Assert.True (TypeUtil.IsAnonymous (new { A = 1 }.GetType ()));
		Assert.False (TypeUtil.IsAnonymous ("<>f__A"));   // six characters: index 6 is past the end
		Assert.True (TypeUtil.IsAnonymous ("VB$AnonymousType_0"));
	}

	[Fact]
	public void PostgresUrlToConnectionString ()
	{
		Assert.True (PostgresConnectionUrlParser.IsPostgresUrl (" postgresql://x"));
		Assert.Equal ("Host=db.example;Port=6543;Database=shop;Username=me;Password='p;w';SSL Mode=require",
			PostgresConnectionUrlParser.ParseDatabaseUrl ("postgres://me:p%3Bw@db.example:6543/shop?sslmode=require"));
		Assert.Null (PostgresConnectionUrlParser.ParseDatabaseUrl ("Host=x"));
	}
}
