using LINQPad.Drivers.EFCore;
using LINQPad.Extensibility.DataContext;

namespace LINQPad.Drivers.Tests;

/// <summary>Job 4: testing a connection; job 5: connection strings and the provider catalogue.</summary>
public class ConnectionTests
{
	[Fact]
	public void TestConnection_GoodAndBad ()
	{
		Assert.Null (DataContextDriver.TestConnection (Databases.SqliteConnection (Databases.CreateSqliteShop ()), out _));
		Assert.Null (DataContextDriver.TestConnection (Databases.PostgresConnection ("postgres"), out _));
		Assert.Null (DataContextDriver.TestConnection (Databases.MySqlConnection ("mysql"), out _));

		// A missing SQLite file is not created (the connection string pins Mode=ReadWrite)
		var missing = Path.Combine (Path.GetTempPath (), "lp_missing_" + Guid.NewGuid ().ToString ("N") + ".db");
		Assert.Contains ("unable to open database file", DataContextDriver.TestConnection (Databases.SqliteConnection (missing), out _));
		Assert.False (File.Exists (missing));

		Assert.Contains ("password authentication failed", DataContextDriver.TestConnection (Databases.PostgresConnection ("postgres", "wrong-password"), out _));
		Assert.Contains ("Access denied", DataContextDriver.TestConnection (Databases.MySqlConnection ("mysql", "wrong-password"), out _));

		var empty = Databases.SqliteConnection ("");
		Assert.Equal ("The connection string is empty.", DataContextDriver.TestConnection (empty, out _));
	}

	[Fact]
	public void GetCxString_PerProvider ()
	{
		var sqlite = Databases.SqliteConnection ("/data/shop.db");
		Assert.Equal ("data source=/data/shop.db;Mode=ReadWrite", (string)sqlite.EFDynamicProps ().GetCxString ());
		sqlite.EFDynamicProps ().ExtraCxOptions = "Mode=ReadOnly";
		Assert.Equal ("data source=/data/shop.db;mode=ReadOnly", (string)sqlite.EFDynamicProps ().GetCxString ());

		var pg = Databases.DynamicConnection ("Npgsql.EntityFrameworkCore.PostgreSQL");
		(pg.DatabaseInfo.Server, pg.DatabaseInfo.Database, pg.DatabaseInfo.UserName, pg.DatabaseInfo.Password) = ("db.local", "shop", "me", "a;b");
		pg.EFDynamicProps ().Port = 5433;
		Assert.Equal ("Host=db.local;Port=5433;Database=shop;User ID=me;Password='a;b'", (string)pg.EFDynamicProps ().GetCxString ());
		Assert.Equal ("Host=db.local;Port=5433;Database=shop;User ID=me;Password=***", (string)pg.EFDynamicProps ().GetCxString (hidePassword: true));

		var mysql = Databases.DynamicConnection ("Pomelo.EntityFrameworkCore.MySql");
		(mysql.DatabaseInfo.Server, mysql.DatabaseInfo.Database, mysql.DatabaseInfo.UserName, mysql.DatabaseInfo.Password) = ("db.local", "shop", "me", "pw");
		Assert.Equal ("Server=db.local;Database=shop;Uid=me;Pwd=pw", (string)mysql.EFDynamicProps ().GetCxString ());

		var sql = Databases.DynamicConnection ("Microsoft.EntityFrameworkCore.SqlServer");
		(sql.DatabaseInfo.Server, sql.DatabaseInfo.Database, sql.DatabaseInfo.UserName, sql.DatabaseInfo.Password, sql.DatabaseInfo.SqlSecurity) = ("srv", "shop", "sa", "pw", true);
		var sqlCx = (string)sql.EFDynamicProps ().GetCxString ();
		Assert.StartsWith ("Data Source=srv;Initial Catalog=shop;User ID=sa;Password=pw;Encrypt=", sqlCx);
	}

	[Fact]
	public void ProviderCatalogue ()
	{
		// Every line of the built-in list parses (the list has LF line ends)
		var all = EFProvider.All;
		Assert.True (all.Length >= 40, all.Length.ToString ());
		Assert.Equal (["Microsoft.EntityFrameworkCore.SqlServer", "Microsoft.EntityFrameworkCore.Sqlite", "Npgsql.EntityFrameworkCore.PostgreSQL", "Oracle.EntityFrameworkCore", "Pomelo.EntityFrameworkCore.MySql"],
			EFProvider.GroupedByID.Select (g => g.ID).OrderBy (id => id, StringComparer.Ordinal));

		// Exact version, then the same major.minor, then the latest
		var pg = EFProvider.Find ("npgsql.entityframeworkcore.postgresql", null);
		Assert.Equal (KnownDatabase.Postgres, pg.Database);
		Assert.Equal ("8.0.11", EFProvider.Find ("Npgsql.EntityFrameworkCore.PostgreSQL", "8.0.99").ProviderVersionString);
		Assert.Null (EFProvider.Find ("No.Such.Provider", null));

		var sqlite = EFProvider.Find ("Microsoft.EntityFrameworkCore.Sqlite", null);
		Assert.Equal ([(sqlite.ProviderID, sqlite.ProviderVersionString), ("Microsoft.EntityFrameworkCore.Design", sqlite.EFVersionString), ("Microsoft.EntityFrameworkCore.Proxies", sqlite.EFVersionString)],
			sqlite.GetNuGetPackages (true, true, false));
		Assert.Contains ((pg.ProviderID + ".NetTopologySuite", pg.ProviderVersionString), pg.GetNuGetPackages (true, false, false));

		// The driver's dependencies: the Design package only for the native scaffolder
		var deps = new DriverDependencyInfo (Databases.SqliteConnection ("x.db"));
		new DynamicDriver ().OverrideDriverDependencies (deps);
		Assert.DoesNotContain (deps.NuGetPackages, p => p.ID == "Microsoft.EntityFrameworkCore.Design");
		// The built-in driver (the host answers its InternalID) doesn't add the package of the drivers' shared code
		Assert.DoesNotContain (deps.NuGetPackages, p => p.ID == "LINQPad.Drivers.Common");
	}

	/// <summary>Add Connection's list (ChooseDriverWindow) names the program's drivers by name, the static EF Core one too.</summary>
	[Fact]
	public void DriverList_NamesTheProgramsDrivers ()
	{
		Assert.Equal (["LINQ to SQL", "Entity Framework Core", "Entity Framework Core"], DCDriverLoader.InternalDriverLoaders.Select (l => new DCDriverInfo (l).Name));
	}

	[Fact]
	public void SqlServerConnection_GivesItsSameServerLinkedDatabasesPasswordIDAndConnectionString ()
	{
		// A LINQ to SQL connection as its dialog fills it (UpdateCxInfo), with a linked database on its server and one on another
		IConnectionInfo cx = new Repository ();
		(cx.DatabaseInfo.Provider, cx.DatabaseInfo.Server, cx.DatabaseInfo.Database) = ("System.Data.SqlClient", @"db.local\SQL", "Shop");
		(cx.DatabaseInfo.SqlSecurity, cx.DatabaseInfo.UserName, cx.DatabaseInfo.Password) = (true, "Me", "pw");
		new LINQPad.Internal.SqlServerProps (cx).LinkedDatabases = [new LinkedDatabase ("srv2", "Archive"), new LinkedDatabase ("Orders")];

		Assert.Equal ("Orders", Assert.Single (new LINQPad.Internal.SqlServerProps (cx).GetSameServerLinkedRepositories ()).DatabaseInfo.Database);
		// Clear Stored Password finds the password under the server and user
		Assert.Equal (@".database:sqlserver.db.local\sql me", ((Repository)cx).GetServiceIDForPassword ());
		Assert.StartsWith (@"Data Source=db.local\SQL;Initial Catalog=Shop;", cx.DatabaseInfo.GetCxString (), StringComparison.OrdinalIgnoreCase);
	}

	[Fact]
	public async Task SqlServerConnection_ServerUnreachable_TestListAndCreateGiveTheError ()
	{
		// The connection dialog tests a LINQ to SQL connection (no driver object), and lists and creates databases through the
		// LINQ to SQL driver's proxy; a closed port on this machine stands for a server that can't be reached.
		IConnectionInfo cx = new Repository ();
		(cx.DatabaseInfo.Server, cx.DatabaseInfo.SqlSecurity, cx.DatabaseInfo.UserName, cx.DatabaseInfo.Password) = ("127.0.0.1,1", true, "sa", "pw");
		Assert.Contains ("error", DataContextDriver.TestConnection (cx));

		using var proxy = DCDriverLoader.LinqToSqlDriverLoader.CreateDriverProxy ("DataContext Process Isolator", (Repository)cx);
		var ex = await Assert.ThrowsAnyAsync<Exception> (() => proxy.EvalAsync (p => p.RunInNewProcessCore ("GetDatabaseList", [cx])));
		Assert.Contains ("error", ex.Message);
		cx.DatabaseInfo.Database = "New]Db";
		Assert.Contains ("error", (string)await proxy.EvalAsync (p => p.RunInNewProcessCore ("CreateDatabase", [cx])));
	}
}
