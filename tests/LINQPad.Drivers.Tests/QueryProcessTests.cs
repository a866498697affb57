using LINQPad.ExecutionModel;

namespace LINQPad.Drivers.Tests;

public class QueryProcessTests
{
	[Fact]
	public async Task Sqlite_QueryOverTypedContextRunsInTheQueryProcess ()
	{
		var cx = Databases.SqliteConnection (Databases.CreateSqliteShop ());
		await DataContextManager.Get (cx).GetDataContextInfo ();
		var q = new QueryCore { QueryKind = ScriptLanguage.Expression, Repository = cx };
		q.SetSource ("Customers.Where (c => c.Purchases.Any (p => p.Product.Title == \"Pen\")).OrderBy (c => c.Name).Select (c => new { c.Name, c.Email })");
		var compiler = q.GetCompiler (false, false);
		var compiled = await compiler.CompileAsync ();
		Assert.True (compiled.Successful, string.Join ("\n", compiled.Diagnostics.Select (d => d.ToString ())));

		using var process = ProcessClient.Start (null, "sqlite test");
		var result = await process.RunAsync (compiler, compiled).WaitAsync (TimeSpan.FromSeconds (60));

		Assert.Null (result.Error);
		Assert.Equal ("{ Name = Ann, Email = ann@example.com }\n{ Name = Bob, Email = null }\n", result.Text.ReplaceLineEndings ("\n"));
		Assert.Contains ("FROM \"customer\"", result.Sql);
	}
}
