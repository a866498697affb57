using System.Linq.Expressions;
using System.Reflection;
using LINQPad.Drivers.EFCore;
using LINQPad.ExecutionModel;
using LINQPad.Extensibility.DataContext;
using Microsoft.Data.Sqlite;

namespace LINQPad.Drivers.Tests;

/// <summary>Job 2: the typed data context built from the schema, then queried through EF Core.</summary>
public class DynamicDriverTests
{
	/// <summary>Builds the typed data context as the host does, loads it and creates it as the host does.</summary>
	static (object context, List<ExplorerItem> schema, StringWriter sql) BuildAndCreate (Repository cx)
	{
		var driver = (DynamicDriver)cx.Driver;
		var name = new AssemblyName ("TypedDataContext_" + Guid.NewGuid ().ToString ("N"));
#pragma warning disable SYSLIB0044
		name.CodeBase = Path.Combine (Path.GetTempPath (), name.Name + ".dll");
		string ns = "LINQPad.User", typeName = "TypedDataContext";
		var schema = driver.GetSchemaAndBuildAssembly (cx, name, ref ns, ref typeName);

		var type = Assembly.LoadFrom (name.CodeBase).GetType (ns + "." + typeName, true);
#pragma warning restore SYSLIB0044
		var context = Activator.CreateInstance (type, driver.GetContextConstructorArguments (cx));
		var sql = new StringWriter ();
		ExecutionEngine.SqlTranslationsEnabled = true;
		driver.InitializeContext (cx, context, new QueryExecutionManager (sql));
		return (context, schema, sql);
	}

	/// <summary>context.&lt;table&gt;.Where(row => row.&lt;column&gt; == value), as a query would write it.</summary>
	static List<dynamic> Where (object context, string table, string column, object value)
	{
		var set = (IQueryable)context.GetType ().GetProperty (table).GetValue (context);
		var row = Expression.Parameter (set.ElementType, "row");
		var predicate = Expression.Lambda (Expression.Equal (Expression.Property (row, column), Expression.Convert (Expression.Constant (value), Expression.Property (row, column).Type)), row);
		var query = set.Provider.CreateQuery (Expression.Call (typeof (Queryable), "Where", [set.ElementType], set.Expression, Expression.Quote (predicate)));
		return query.Cast<dynamic> ().ToList ();
	}

	[Fact]
	public void Sqlite_BuildTypedContextAndQuery ()
	{
		var path = Databases.CreateSqliteShop ();
		using (var db = new SqliteConnection ("Data Source=" + path))
		{
			db.Open ();
			Databases.Execute (db, "insert into customer values (3, 'Cy', null); create view max_qtys as select c.name, max(p.qty) as qty from customer c left join purchase p on p.customer_id = c.id group by c.name;");
		}
		var (context, schema, sql) = BuildAndCreate (Databases.SqliteConnection (path));
		using var _ = (IDisposable)context;

		Assert.Contains (schema, i => i.Text == "Customers" && i.DragText == "Customers");
		var ann = Assert.Single (Where (context, "Customers", "Name", "Ann"));
		Assert.Equal ("ann@example.com", (string)ann.Email);
		// Navigations: a collection (lazily loaded) and a one-to-one reference
		Assert.Equal (2, ((IEnumerable<dynamic>)ann.Purchases).Count ());
		Assert.Equal ("Writes a lot", (string)ann.Customer_profile.Bio);
		Assert.Contains ("FROM \"customer\"", sql.ToString ());
		// The view has no key: it is queried without tracking
		Assert.Contains (schema.Single (i => i.Text == "Views").Children, v => v.DragText == "Customer_totals.AsNoTracking()");
		var bob = Assert.Single (Where (context, "Customer_totals", "Name", "Bob"));
		Assert.Equal (1L, (long)bob.Purchases);
		// A view column computed over an outer join is nullable
		Assert.Null ((long?)Assert.Single (Where (context, "Max_qtys", "Name", "Cy")).Qty);
	}

	[Fact]
	public void Postgres_BuildTypedContextAndQuery ()
	{
		var (context, schema, _) = BuildAndCreate (Databases.PostgresConnection (Databases.CreatePostgresShop ()));
		using var _ctx = (IDisposable)context;

		var pen = Assert.Single (Where (context, "Products", "Title", "Pen"));
		Assert.Equal (1.5m, (decimal)pen.Price);
		var buyers = ((IEnumerable<dynamic>)pen.Purchases).Select (p => (string)p.Customer.FullName).OrderBy (n => n);
		Assert.Equal (["Ann", "Bob"], buyers);
		// A column of the database's enum type is the generated .NET enum
		var sad = Enum.Parse (context.GetType ().Assembly.GetType ("LINQPad.User.Mood", true), "Sad");
		Assert.Equal ("Bob", (string)Assert.Single (Where (context, "Customers", "Mood", sad)).FullName);
		// and the explorer tree labels it with that enum
		Assert.Contains (schema.Single (i => i.Text == "Customers").Children, c => c.Text == "Mood (Mood?)");
	}

	[Fact]
	public async Task Sqlite_QueryCompilesAgainstTypedContextAndRuns ()
	{
		var path = Path.Combine (Path.GetTempPath (), "lp_books_" + Guid.NewGuid ().ToString ("N") + ".db");
		using (var db = new SqliteConnection ("Data Source=" + path))
		{
			db.Open ();
			Databases.Execute (db, "create table book (id integer primary key, title text not null, year int); insert into book values (1, 'Dune', 1965), (2, 'Emma', 1815), (3, 'Ubik', 1969);");
		}
		var cx = Databases.SqliteConnection (path);
		var dcInfo = await DataContextManager.Get (cx).GetDataContextInfo ();
		var q = new QueryCore { QueryKind = ScriptLanguage.Expression, Repository = cx };
		q.SetSource ("Books.Where (b => EF.Functions.Like (b.Title, \"%u%\"))");
		var result = await q.GetCompiler (false, false).CompileAsync ();
		Assert.True (result.Successful, string.Join ("\n", result.Diagnostics.Select (d => d.ToString ())));

		// Run as the query process does: UserQuery is the typed data context, made with the driver's arguments,
		// and the driver shapes what Dump writes.
		Assembly.LoadFrom (dcInfo.AssemblyPath);
		var type = Assembly.LoadFrom (result.AssemblyPath).GetType ("UserQuery");
		var (output, stdout) = (new StringWriter (), Console.Out);
		Console.SetOut (output);
		Server.CurrentServer = new Server { DataContextDriver = cx.Driver };
		try { type.GetMethod ("Main", BindingFlags.Instance | BindingFlags.NonPublic).Invoke (Activator.CreateInstance (type, cx.Driver.GetContextConstructorArguments (cx)), null); }
		finally { Server.CurrentServer = null; Console.SetOut (stdout); }
		Assert.Equal ("{ Id = 1, Title = Dune, Year = 1965 }\n{ Id = 3, Title = Ubik, Year = 1969 }\n", output.ToString ().ReplaceLineEndings ("\n"));
	}
}
