using System.Diagnostics;
using System.Text;
using LINQPad.Drivers.Tests;
using LINQPad.ExecutionModel;
using LINQPad.RemoteGrid;
using LINQPad.UI;
using LINQPad.UI.RemoteGrid;
using Microsoft.Data.Sqlite;

namespace LINQPad.GUI.Tests;

/// <summary>
/// A query tab's run path below its commands (AllCommands.Execute/ExecuteSelection/Cancel/CancelAndKillProcess call
/// QueryControl.Run/Cancel/CancelAndKillProcess, which go through QueryRunner): the query is compiled by 016 and run in a
/// query process that ProcessClient starts.
/// </summary>
public class QueryRunTests
{
	internal static QueryCore Query (string source, ScriptLanguage kind = ScriptLanguage.Statements)
	{
		AppHost.Instance ??= new GuiAppHost();
		var q = new QueryCore { QueryKind = kind };
		q.SetSource (source);
		return q;
	}

	/// <summary>A connection of the EF Core dynamic driver, as its dialog fills it, to a new SQLite file made by the DDL.</summary>
	internal static Repository SqliteConnection (string ddl)
	{
		var path = Path.Combine (Path.GetTempPath(), "lp_gui_" + Guid.NewGuid().ToString ("N") + ".db");
		using (var db = new SqliteConnection ("Data Source=" + path))
		{
			db.Open();
			Databases.Execute (db, ddl);
		}
		return Databases.SqliteConnection (path);
	}

	/// <summary>
	/// A query given a connection (as Use Selected Connection gives it the explorer's): in C#, QueryRunner has the driver
	/// build the typed data context, compiles against it and runs it in the query process; in SQL, it runs on the
	/// connection and gives the rows. The SQL that the typed data context sends comes back with the run (the SQL panel's),
	/// and that text (each command ending in a GO line), opened as a SQL query by Analyze SQL, gives the rows again.
	/// A SQL query without a connection gives a message.
	/// </summary>
	[Fact]
	public async Task CSharp_and_SQL_queries_run_over_the_querys_connection ()
	{
		var q = Query ("Notes.Where (n => n.Title.StartsWith (\"s\")).Select (n => n.Title)", ScriptLanguage.Expression);
		q.Repository = SqliteConnection ("create table note (id int primary key, title text not null); insert into note values (1, 'first'), (2, 'second');");
		using var runner = new QueryRunner (q);

		var result = await runner.RunAsync (null, false).WaitAsync (TimeSpan.FromSeconds (120));
		Assert.Null (result.Error);
		Assert.Equal ("second\n", result.Text.ReplaceLineEndings ("\n"));
		Assert.Contains ("FROM \"note\"", result.Sql);
		Assert.Contains ("LIKE 's%'", result.Sql);

		q.QueryKind = ScriptLanguage.SQL;
		q.SetSource (result.Sql);
		result = await runner.RunAsync (null, false);
		Assert.Null (result.Error);
		Assert.Equal ("title\nsecond\n", result.Text.ReplaceLineEndings ("\n"));

		q.SetSource ("select id, title from note order by id desc");
		result = await runner.RunAsync (null, false);
		Assert.Null (result.Error);
		Assert.Equal ("id\ttitle\n2\tsecond\n1\tfirst\n", result.Text.ReplaceLineEndings ("\n"));
		Assert.Contains ("<td>second</td>", result.Html);

		q.Repository = null;
		result = await runner.RunAsync (null, false);
		Assert.StartsWith ("A SQL query needs a connection", result.Error);
	}

	/// <summary>A SQL query runs as batches split at GO lines, each on the connection in turn; the last one's rows are the results.</summary>
	[Fact]
	public async Task SQL_batches_split_at_GO_lines_all_run ()
	{
		var q = Query ("insert into note values (3, 'third');\ngo\nselect count(*) from note", ScriptLanguage.SQL);
		q.Repository = SqliteConnection ("create table note (id int primary key, title text not null); insert into note values (1, 'first');");
		using var runner = new QueryRunner (q);
		Assert.Equal ("count(*)\n2\n", (await runner.RunAsync (null, false)).Text.ReplaceLineEndings ("\n"));
	}

	/// <summary>A SQL batch that fails gives its error as the run's.</summary>
	[Fact]
	public async Task A_SQL_batch_that_fails_gives_its_error ()
	{
		var q = Query ("select 1\r\nGO\r\nselect * from missing\r\nGO\r\nselect 2", ScriptLanguage.SQL);
		q.Repository = SqliteConnection ("create table note (id int);");
		using var runner = new QueryRunner (q);
		Assert.Equal ("SQLite Error 1: 'no such table: missing'.", (await runner.RunAsync (null, false)).Error);
	}

	/// <summary>Cancel during a SQL query stops its command on the server (PostgreSQL's): the run ends at once as canceled, without the provider's error.</summary>
	[Fact]
	public async Task Cancel_stops_a_running_SQL_command ()
	{
		var q = Query ("select pg_sleep(20)", ScriptLanguage.SQL);
		q.Repository = Databases.PostgresConnection ("postgres");
		using var runner = new QueryRunner (q);
		var run = runner.RunAsync (null, false);
		await Task.Delay (2000);
		runner.Cancel();
		var result = await run.WaitAsync (TimeSpan.FromSeconds (5));
		Assert.True (result.Canceled);
		Assert.Null (result.Error);
	}

	/// <summary>A C# query over a connection whose database can't be opened gives the driver's error as the run's.</summary>
	[Fact]
	public async Task A_connection_that_fails_gives_its_error ()
	{
		var q = Query ("Notes.Count()");
		q.Repository = Databases.SqliteConnection (Path.Combine (Path.GetTempPath(), Guid.NewGuid().ToString ("N"), "missing.db"));
		using var runner = new QueryRunner (q);
		var result = await runner.RunAsync (null, false).WaitAsync (TimeSpan.FromSeconds (60));
		Assert.Contains ("unable to open database file", result.Error);
	}

	/// <summary>
	/// A dumped table of the connection's rows, in grids: the driver's SaveChangesAdapter makes its columns editable; an
	/// edit saved and a row deleted through the grid's data source (what the grid does behind the edition check) reach the
	/// database, and an edit it refuses comes back as the row's error.
	/// </summary>
	[Fact]
	public async Task Grid_edits_and_deletions_are_saved_to_the_database ()
	{
		var q = Query ("Notes.OrderBy (n => n.Id).Dump();");
		q.Repository = SqliteConnection ("create table note (id integer primary key, title text not null); insert into note values (1, 'first'), (2, 'second');");
		using var runner = new QueryRunner (q);
		var grids = new List<GridServerEventArgs>();
		runner.GridServerCreated += (_, args) => { lock (grids) grids.Add (args); };
		var result = await runner.RunAsync (null, true).WaitAsync (TimeSpan.FromSeconds (120));
		Assert.Null (result.Error);

		var table = Assert.IsType<VirtualTabularDataSource> (VirtualDataSource.Create (Assert.Single (grids)));
		Assert.True (table.Metadata.AllowEditing);
		var title = table.Metadata.Fields.Single (f => f.HeaderText == "Title");
		Assert.False (title.IsReadOnly);
		var row = table.TypedItems[0];
		for (var wait = Stopwatch.StartNew(); row.GetValueDecorator (title.Index).IsAsync; await Task.Delay (20))
			Assert.True (wait.Elapsed < TimeSpan.FromSeconds (30));
		// An edit that the database refuses leaves the row edited, with the database's error.
		row.SetValue (title.Index, null, false, false);
		Assert.False (await table.SaveChangesBSync());
		Assert.Contains ("NOT NULL", row.RowSaveError);
		row.SetValue (title.Index, "edited", false, false);
		Assert.True (await table.SaveChangesBSync());
		Assert.Null (await table.DeleteRowBSync ([1]));

		using var db = new SqliteConnection ("Data Source=" + q.Repository.DatabaseInfo.AttachFileName);
		db.Open();
		using var cmd = db.CreateCommand();
		cmd.CommandText = "select group_concat(id || ':' || title) from note";
		Assert.Equal ("1:edited", cmd.ExecuteScalar());
	}

	/// <summary>Compile with Optimizations (MainForm.OptimizeScripts, handed to the runner by QueryControl.Run) is the compile's optimize option.</summary>
	[Fact]
	public async Task Compile_with_optimizations_reaches_the_compiled_query ()
	{
		using var runner = new QueryRunner (Query ("System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes (typeof (DebuggableAttribute), false).Cast<DebuggableAttribute>().Single().IsJITOptimizerDisabled.Dump();"));
		runner.Optimize = true;
		Assert.Equal ("False\n", (await runner.RunAsync (null, false).WaitAsync (TimeSpan.FromSeconds (60))).Text.ReplaceLineEndings ("\n"));
		runner.Optimize = false;
		Assert.Equal ("True\n", (await runner.RunAsync (null, false).WaitAsync (TimeSpan.FromSeconds (60))).Text.ReplaceLineEndings ("\n"));
	}

	/// <summary>
	/// Execute Selection runs the selected text alone, with the query's properties; a compile error comes back as the run's
	/// error with its line; Cancel All Threads and Reset ends a running query's process, and the run ends as canceled.
	/// </summary>
	[Fact]
	public async Task Selection_runs_alone_compile_errors_give_their_line_and_a_reset_ends_the_run ()
	{
		var q = Query ("\"first\".Dump();\nStringBuilder sb = new (\"second\");\nsb.Dump();\nundefinedName.Dump();");
		q.AdditionalNamespaces = ["System.Text"];
		using var runner = new QueryRunner (q);
		var output = new StringBuilder();
		runner.OutputReceived += (text, _) => { lock (output) output.Append (text); };

		var result = await runner.RunAsync ("StringBuilder sb = new (\"second\");\nsb.Dump();", false).WaitAsync (TimeSpan.FromSeconds (60));
		Assert.Null (result.Error);
		Assert.Equal ("second\n", result.Text.ReplaceLineEndings ("\n"));
		Assert.Equal ("second\n", output.ToString().ReplaceLineEndings ("\n"));

		result = await runner.RunAsync (null, false);
		Assert.Contains ("undefinedName", result.Error);
		Assert.Equal (3, result.ErrorLine);

		q.SetSource ("\"started\".Dump();\nSystem.Threading.Thread.Sleep (60000);");
		var run = runner.RunAsync (null, false);
		Assert.True (runner.IsRunning);
		bool Started() { lock (output) return output.ToString().Contains ("started"); }
		while (!Started()) await Task.Delay (50);
		runner.Kill();
		result = await run.WaitAsync (TimeSpan.FromSeconds (30));
		Assert.True (result.Canceled);
		Assert.False (runner.IsRunning);
	}

	/// <summary>
	/// An F# compile error (a program's, an expression's, whose Dump call the compiler wraps it in) comes back as the run's
	/// error with its editor line, and the margin (QueryControl.Run → QueryEditor.SetDiagnostics) marks the name it is about.
	/// </summary>
	[Theory]
	[InlineData (ScriptLanguage.FSharpProgram, "let a = 1\nlet b : int = \"text\"\nprintfn \"%d\" b\n", 1, "\"text\"")]
	[InlineData (ScriptLanguage.FSharpExpression, "[1; 2]\n|> List.map (fun x -> x + undefinedValue)", 1, "undefinedValue")]
	public async Task FSharp_compile_errors_give_their_editor_line_in_the_results_and_the_margin (ScriptLanguage kind, string source, int line, string marked)
	{
		using var runner = new QueryRunner (Query (source, kind));
		var result = await runner.RunAsync (null, false).WaitAsync (TimeSpan.FromSeconds (120));
		Assert.NotNull (result.Error);
		Assert.Equal (line, result.ErrorLine);
		var doc = new QuaneniaSoftware.Text.CodeDocument();
		doc.SetText (source);
		var range = Assert.Single (LINQPad.LanguageServices.EditorServices.GetDiagnosticRanges (doc.CurrentSnapshot, runner.Diagnostics), d => d.Diagnostic.IsError).Range;
		Assert.Equal (marked, doc.CurrentSnapshot.GetSubstring (range.TextRange));
	}

	/// <summary>
	/// With results in grids, the text goes to the results and a dumped table to a grid: the grid's data source (as
	/// GridClient makes it) reads the rows through the query process's grid server, sorts them, and the search and CSV
	/// export run through the same proxy (as TextColumnEx and GridExporter call it). A dumped object becomes a detail grid.
	/// </summary>
	[Fact]
	public async Task Output_reaches_the_results_and_dumped_tables_the_grids ()
	{
		using var runner = new QueryRunner (Query ("\"People\".Dump();\n" +
			"new[] { new { Name = \"Carol\", Age = 35 }, new { Name = \"alice\", Age = 30 }, new { Name = \"Bob\", Age = 25 } }.Dump();\n" +
			"new { Name = \"Dan\", Age = 40 }.Dump();"));
		var output = new StringBuilder();
		var grids = new List<GridServerEventArgs>();
		runner.OutputReceived += (text, _) => { lock (output) output.Append (text); };
		runner.GridServerCreated += (_, args) => { lock (grids) grids.Add (args); };

		var result = await runner.RunAsync (null, true).WaitAsync (TimeSpan.FromSeconds (60));
		Assert.Null (result.Error);
		Assert.Equal ("People\n", output.ToString().ReplaceLineEndings ("\n"));
		Assert.Equal (2, grids.Count);

		var table = Assert.IsType<VirtualTabularDataSource> (VirtualDataSource.Create (grids[0]));
		Assert.Equal (3, table.Count);
		// A row fetches its record when the grid first reads it; meanwhile it shows a placeholder.
		async Task<object[]> Row (int i)
		{
			for (var wait = Stopwatch.StartNew(); ; await Task.Delay (20))
			{
				var values = Enumerable.Range (0, 2).Select (f => table.Items[i].GetValueDecorator (f)).ToArray();
				if (!values.Any (v => v.IsAsync)) return values.Select (v => v.Value).ToArray();
				Assert.True (wait.Elapsed < TimeSpan.FromSeconds (30));
			}
		}
		Assert.Equal (["Carol", 35], await Row (0));
		Assert.Null (await table.SortBSync (1));
		Assert.Equal (["Bob", 25], await Row (0));
		Assert.Equal (["Carol", 35], await Row (2));
		var found = await table.GridServer.Eval (s => s.Search (0, "al"));
		Assert.Equal (["alice", 30], await Row (found.Value));
		var csv = Path.Combine (Path.GetTempPath(), Guid.NewGuid() + ".csv");
		Assert.True (await table.GridServer.Eval (s => s.ToCsv (csv, new UIGridSelection (0, table.Count - 1, [0, 1], true), false)));
		Assert.Equal ("Name,Age\nBob,25\nalice,30\nCarol,35\n", File.ReadAllText (csv).ReplaceLineEndings ("\n"));
		File.Delete (csv);

		var detail = Assert.IsType<VirtualDetailDataSource> (VirtualDataSource.Create (grids[1]));
		Assert.Equal (["Name", "Age"], detail.TypedItems.Select (r => r.Header));
		Assert.Equal (["Dan", 40], detail.TypedItems.Select (r => r.ValueWrapper.Value));
	}

	/// <summary>Util.Run in a query: the program compiles the other query and runs it with the arguments in a process of its own; its output, or the error of a missing file, comes back.</summary>
	[Fact]
	public async Task Util_Run_gives_another_querys_output_and_a_missing_files_error ()
	{
		var dir = Directory.CreateTempSubdirectory().FullName;
		var other = Path.Combine (dir, "Other.linq");
		File.WriteAllText (other, "<Query Kind=\"Program\" />\n\nvoid Main (string[] args) => (\"Hello \" + args[0]).Dump();\n");
		using var runner = new QueryRunner (Query ($"(await Util.Run (@\"{other}\", QueryResultFormat.Text, \"Ann\")).Dump();\n" +
			$"await Util.Run (@\"{Path.Combine (dir, "Missing.linq")}\", QueryResultFormat.Text);"));
		var result = await runner.RunAsync (null, false).WaitAsync (TimeSpan.FromSeconds (90));
		Directory.Delete (dir, true);
		Assert.Equal ("Hello Ann\n\n", result.Text.ReplaceLineEndings ("\n"));
		Assert.Equal ($"Exception: Could not find file '{Path.Combine (dir, "Missing.linq")}'.", result.Error);
		Assert.Equal (1, result.ErrorLine);
	}

	/// <summary>Util.Run of a query file over a connection: the driver builds the typed data context first, and the query gives its rows; a connection that can't be opened gives its error.</summary>
	[Fact]
	public async Task Util_Run_of_a_query_over_a_connection_gives_its_rows_or_the_connections_error ()
	{
		var dir = Directory.CreateTempSubdirectory().FullName;
		var paths = new[] { Databases.CreateSqliteShop(), Path.Combine (dir, "missing", "missing.db") }.Select ((db, i) =>
		{
			var q = Query ("Customers.Count()", ScriptLanguage.Expression);
			q.Repository = Databases.SqliteConnection (db);
			q.SaveAs (Path.Combine (dir, i + ".linq"));
			return q.FilePath;
		}).ToArray();
		using var runner = new QueryRunner (Query ($"(await Util.Run (@\"{paths[0]}\", QueryResultFormat.Text)).Dump();\nawait Util.Run (@\"{paths[1]}\", QueryResultFormat.Text);"));
		var result = await runner.RunAsync (null, false).WaitAsync (TimeSpan.FromSeconds (180));
		Directory.Delete (dir, true);
		Assert.Equal ("2\n\n", result.Text.ReplaceLineEndings ("\n"));
		Assert.Contains ("unable to open database file", result.Error);
	}

	/// <summary>
	/// A query's Util.GetPassword for a name never saved, Util.OpenSample (the sample links) and a query link (Server.OpenAndRunQuery,
	/// as the explorer grid calls it) go over the channel to the GUI host, which opens GetPasswordWindow or a tab of MainForm on
	/// the UI thread: there WPF is first touched, which on Linux is the error that comes back to the query.
	/// </summary>
	[Fact]
	public async Task Password_prompts_sample_links_and_query_links_reach_the_GUI_host ()
	{
		var host = AppHost.Instance;
		var posted = new List<string>();
		// What the host posts to the UI thread runs here; the lambda's name says which request posted it.
		AppHost.Instance = new MainFormAppHost { PostToUIThread = a => { lock (posted) posted.Add (a.Method.Name); a(); } };
		try
		{
			foreach (var (call, request) in new[] {
				($"Util.GetPassword (\"{Guid.NewGuid()}\");", "PromptForPassword"),
				("Util.OpenSample (\"Intro/Hello\", true);", "OpenSample"),
				("var server = typeof (Util).Assembly.GetType (\"LINQPad.ExecutionModel.Server\").GetProperty (\"CurrentServer\").GetValue (null);\n" +
				 "server.GetType().GetMethod (\"OpenAndRunQuery\").Invoke (server, [\"1 + 1\", QueryLanguage.Expression, false]);", "OpenAndRunQuery") })
			{
				using var runner = new QueryRunner (Query (call));
				var result = await runner.RunAsync (null, false).WaitAsync (TimeSpan.FromSeconds (60));
				Assert.StartsWith ("Exception: Could not load file or assembly 'PresentationFramework", result.Error);
				lock (posted) Assert.StartsWith ($"<{request}>", posted.Last());
			}
		}
		finally { AppHost.Instance = host; }
	}

	/// <summary>
	/// Util.GetPassword whose window is closed with its title bar's X (GetPasswordWindow's Closed, WPF, followed through the
	/// code; the window gives no answer): the host answers as Cancel does, and the query goes on with null. OK answers just
	/// after it closes the window, and its password still comes back.
	/// </summary>
	[Fact]
	public async Task A_password_window_closed_with_its_X_answers_as_Cancel ()
	{
		var host = AppHost.Instance;
		var uiThread = new object();
		AppHost.Instance = new MainFormAppHost
		{
			PostToUIThread = a => ThreadPool.QueueUserWorkItem (_ => { lock (uiThread) a(); }),
			ShowPasswordWindow = (name, answer, closed) => { closed(); if (name.StartsWith ("ok")) answer ("s3cret"); }
		};
		try
		{
			using var runner = new QueryRunner (Query ($"(Util.GetPassword (\"x {Guid.NewGuid()}\") ?? \"none\").Dump();\nUtil.GetPassword (\"ok {Guid.NewGuid()}\").Dump();"));
			var result = await runner.RunAsync (null, false).WaitAsync (TimeSpan.FromSeconds (60));
			Assert.Equal ("none\ns3cret\n", result.Text.ReplaceLineEndings ("\n"));
		}
		finally { AppHost.Instance = host; }
	}
}
