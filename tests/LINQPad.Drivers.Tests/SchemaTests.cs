using LINQPad.Drivers.EFCore;
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;

namespace LINQPad.Drivers.Tests;

/// <summary>Job 1: a database's schema read into the explorer tree, through the provider's schema reader.</summary>
public class SchemaTests
{
	static (Database db, List<ExplorerItem> tree) ReadSchema (Repository cx)
	{
		var driver = (DynamicDriver)cx.Driver;
		var db = cx.EFProvider (true).GetSchemaReader (cx).GetDatabase (driver, cx);
		return (db, db.GetExplorerSchema (new ExplorerSchemaOptions { WarnAboutNoPrimaryKey = true }));
	}

	static ExplorerItem Find (IEnumerable<ExplorerItem> items, string text) =>
		items.SelectMany (i => i.Kind == ExplorerItemKind.Category ? new[] { i }.Concat (i.Children) : [i]).FirstOrDefault (i => i.Text == text)
		?? throw new Exception ($"No item '{text}' in: " + string.Join (", ", items.Select (i => i.Text)));

	[Fact]
	public void Sqlite_TablesViewsColumnsKeysAndRelationships ()
	{
		var (db, tree) = ReadSchema (Databases.SqliteConnection (Databases.CreateSqliteShop ()));

		var customers = Find (tree, "Customers");
		Assert.Equal (ExplorerItemKind.QueryableObject, customers.Kind);
		Assert.Equal (ExplorerIcon.Key, Find (customers.Children, "Id (long)").Icon);
		Assert.Equal (ExplorerIcon.Column, Find (customers.Children, "Email (string)").Icon);
		// customer 1:n purchase and 1:1 customer_profile (its key is the foreign key)
		var purchases = Find (customers.Children, "Purchases");
		Assert.Equal (ExplorerItemKind.CollectionLink, purchases.Kind);
		Assert.Same (Find (tree, "Purchases"), purchases.HyperlinkTarget);
		Assert.Equal (ExplorerIcon.OneToOne, Find (customers.Children, "Customer_profile").Icon);
		var toCustomer = Find (Find (tree, "Purchases").Children, "Customer");
		Assert.Equal (ExplorerItemKind.ReferenceLink, toCustomer.Kind);
		Assert.Same (customers, toCustomer.HyperlinkTarget);

		var views = Find (tree, "Views");
		Assert.Equal ("Customer_totals", Assert.Single (views.Children).Text);
		Assert.IsType<View> (db.Objects["Customer_total"]);
	}

	[Fact]
	public void Postgres_SnakeCaseToPascal_EnumsAndRelationships ()
	{
		var (db, tree) = ReadSchema (Databases.PostgresConnection (Databases.CreatePostgresShop ()));

		var customers = Find (tree, "Customers");
		Assert.Contains (customers.Children, c => c.Text == "FullName (string)" && c.SqlName == "full_name");
		Assert.Contains (customers.Children, c => c.Text == "CreatedAt (DateTime?)");
		Assert.Equal (ExplorerItemKind.CollectionLink, Find (customers.Children, "Purchases").Kind);
		Assert.Same (Find (tree, "Products"), Find (Find (tree, "Purchases").Children, "Product").HyperlinkTarget);
		Assert.Contains (Find (tree, "Products").Children, c => c.Text == "Tags (List<string>)");
		Assert.Equal ("numeric(10,2)", Find (Find (tree, "Products").Children, "Price (decimal?)").SqlTypeDeclaration);

		var mood = Assert.Single (db.EnumTypes);
		Assert.Equal (("Mood", "mood"), (mood.DotNetName, mood.SqlName));
		Assert.Equal (["happy", "sad", "ok"], mood.Members.Select (m => m.MemberSqlName));
		Assert.Equal (["happy", "sad", "ok"], Find (Find (tree, "Enum Types").Children, "Mood").Children.Select (c => c.Text));
		Assert.Equal ("BigBuyers", Assert.Single (Find (tree, "Views").Children).Text);
	}

	[Fact]
	public void MySql_TablesViewsAndRelationships ()
	{
		var (db, tree) = ReadSchema (Databases.MySqlConnection (Databases.CreateMySqlShop ()));

		var customers = Find (tree, "Customers");
		Assert.Contains (customers.Children, c => c.Text == "Vip (bool)");
		Assert.Contains (customers.Children, c => c.Text == "Visits (uint?)");
		Assert.Equal (ExplorerIcon.Key, Find (customers.Children, "Id (int)").Icon);
		Assert.Same (Find (tree, "Purchases"), Find (customers.Children, "Purchases").HyperlinkTarget);
		Assert.Same (customers, Find (Find (tree, "Purchases").Children, "Customer").HyperlinkTarget);
		Assert.Equal ("Vip_customers", Assert.Single (Find (tree, "Views").Children).Text);
	}
}
