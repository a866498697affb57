using LINQPad.ExecutionModel;
using Microsoft.Data.Sqlite;

namespace LINQPad.Drivers.Tests;

public class QueryProcessTests
{
	[Fact]
	public async Task Sqlite_QueryOverTypedContextRunsInTheQueryProcess ()
	{
		var path = Path.Combine (Path.GetTempPath (), "lp_books_" + Guid.NewGuid ().ToString ("N") + ".db");
		using (var db = new SqliteConnection ("Data Source=" + path))
		{
			db.Open ();
			Databases.Execute (db, "create table book (id integer primary key, title text not null, year int); insert into book values (1, 'Dune', 1965), (2, 'Emma', 1815), (3, 'Ubik', 1969);");
		}
		var cx = Databases.SqliteConnection (path);
		await DataContextManager.Get (cx).GetDataContextInfo ();
		var q = new QueryCore { QueryKind = ScriptLanguage.Expression, Repository = cx };
		q.SetSource ("Books.Where (b => b.Year > 1900).OrderBy (b => b.Title)");
		var compiler = q.GetCompiler (false, false);
		var compiled = await compiler.CompileAsync ();
		Assert.True (compiled.Successful, string.Join ("\n", compiled.Diagnostics.Select (d => d.ToString ())));

		using var process = ProcessClient.Start (null, "sqlite test");
		var result = await process.RunAsync (compiler, compiled).WaitAsync (TimeSpan.FromSeconds (60));

		Assert.Null (result.Error);
		Assert.Equal ("{ Id = 1, Title = Dune, Year = 1965 }\n{ Id = 3, Title = Ubik, Year = 1969 }\n", result.Text.ReplaceLineEndings ("\n"));
		Assert.Contains ("ORDER BY", result.Sql);
	}
}
