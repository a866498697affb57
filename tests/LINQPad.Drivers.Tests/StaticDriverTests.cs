using LINQPad.Drivers.EFCore;
using LINQPad.Drivers.Tests.UserAssembly;
using LINQPad.Extensibility.DataContext;
using Microsoft.EntityFrameworkCore;

namespace LINQPad.Drivers.Tests;

/// <summary>Job 3: the static driver over a user's compiled DbContext; job 6: grid edits through EFSaveChangesAdapter.</summary>
public class StaticDriverTests
{
	static Repository StaticConnection (string sqlitePath = null)
	{
		var cx = new Repository (new StaticDriver ());
		cx.CustomTypeInfo.CustomAssemblyPath = typeof (ShopContext).Assembly.Location;
		cx.CustomTypeInfo.CustomTypeName = typeof (ShopContext).FullName;
		if (sqlitePath != null)
		{
			cx.DatabaseInfo.CustomCxString = "Data Source=" + sqlitePath;
			cx.EFStaticProps ().EFProvider = "Microsoft.EntityFrameworkCore.Sqlite";
			cx.EFStaticProps ().UseDbContextOptions = true;
		}
		return cx;
	}

	[Fact]
	public void SchemaOfUserDbContext_WithoutDatabase ()
	{
		var cx = StaticConnection ();
		var schema = ((StaticDriver)cx.Driver).GetSchema (cx, typeof (ShopContext));

		var customers = schema.Single (i => i.Text == "Customers");
		Assert.Equal (ExplorerItemKind.QueryableObject, customers.Kind);
		Assert.Contains (customers.Children, c => c.Text == "Id (long)" && c.Icon == ExplorerIcon.Key);
		var purchases = customers.Children.Single (c => c.Text == "Purchases");
		Assert.Equal (ExplorerItemKind.CollectionLink, purchases.Kind);
		Assert.Equal (ExplorerItemKind.ReferenceLink, schema.Single (i => i.Text == "Purchases").Children.Single (c => c.Text == "Customer").Kind);
	}

	// The connection dialog lists the context types through Dialogs.PickFromList, which goes to the UI assembly's services.
	[Fact]
	public void ConnectionDialogReachesTheRuntimeUIServices ()
	{
		var services = RuntimeUI.Services;
		Assert.Equal ("LINQPad.UI.RuntimeUIServices", services.GetType ().FullName);
		Assert.Equal (Path.GetFileName (Path.GetDirectoryName (typeof (int).Assembly.Location)), services.GetRunningNetCoreDesktopVersion ());
	}

	[Fact]
	public void OptionsBuiltForUserDbContext_QueryTheDatabase ()
	{
		var cx = StaticConnection (Databases.CreateSqliteShop ());
		var driver = (StaticDriver)cx.Driver;

		Assert.Equal ("options", Assert.Single (driver.GetContextConstructorParameters (cx)).ParameterName);
		var options = (DbContextOptions<ShopContext>)OptionsBuilderBuilder.Get (cx);
		using var context = new ShopContext (options);
		Assert.Equal (3, context.Purchases.Count (p => p.Customer.Name == "Ann") + 1);
		Assert.False (driver.SupportsTransactionIsolationLevels (cx));   // SQLite, whatever the id's case
	}

	[Fact]
	public void SaveChangesAdapter_EditNewAndDeleteRows ()
	{
		var path = Databases.CreateSqliteShop ();
		var cx = StaticConnection (path);
		var driver = (StaticDriver)cx.Driver;
		using var context = (ShopContext)driver.InstantiateBaseContext (cx);
		Util.CurrentDataContext = context;
		try
		{
			var adapter = driver.CreateSaveChangesAdapter (typeof (Customer), context.Customers, null, null);
			Assert.Equal (["Email", "Name"], adapter.GetEditableMembers ().OrderBy (m => m));

			var bob = context.Customers.Single (c => c.Name == "Bob");
			bob.Email = "bob@example.com";
			adapter.SaveEditedRow (bob);
			adapter.SaveNewRow (context.Customers, new Customer { Id = 3, Name = "Cy" });
			var bobsPurchases = context.Purchases.Where (p => p.CustomerId == bob.Id).ToArray ();
			adapter.DeleteRows (bobsPurchases);

			using var check = new ShopContext (new DbContextOptionsBuilder<ShopContext> ().UseSqlite ("Data Source=" + path).Options);
			Assert.Equal ("bob@example.com", check.Customers.Single (c => c.Id == bob.Id).Email);
			Assert.Equal ("Cy", check.Customers.Single (c => c.Id == 3).Name);
			Assert.Empty (check.Purchases.Where (p => p.CustomerId == bob.Id));
			Assert.Equal (2, check.Purchases.Count ());
		}
		finally { Util.CurrentDataContext = null; }
	}

	[Fact]
	public void SaveChangesAdapter_NotOfferedForAnotherContextsQuery ()
	{
		var cx = StaticConnection (Databases.CreateSqliteShop ());
		var driver = (StaticDriver)cx.Driver;
		using var context = (ShopContext)driver.InstantiateBaseContext (cx);
		using var other = (ShopContext)driver.InstantiateBaseContext (cx);
		Util.CurrentDataContext = context;
		try
		{
			Assert.Null (driver.CreateSaveChangesAdapter (typeof (Customer), other.Customers, null, null));
			Assert.NotNull (driver.CreateSaveChangesAdapter (typeof (Customer), context.Customers, null, null));
		}
		finally { Util.CurrentDataContext = null; }
	}
}
