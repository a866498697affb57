using System.Diagnostics;
using System.Text;
using LINQPad.ExecutionModel;
using LINQPad.RemoteGrid;
using LINQPad.UI;
using LINQPad.UI.RemoteGrid;

namespace LINQPad.GUI.Tests;

/// <summary>
/// A query tab's run path below its commands (AllCommands.Execute/ExecuteSelection/Cancel/CancelAndKillProcess call
/// QueryControl.Run/Cancel/CancelAndKillProcess, which go through QueryRunner): the query is compiled by 016 and run in a
/// query process that ProcessClient starts.
/// </summary>
public class QueryRunTests
{
	static QueryCore Query (string source)
	{
		AppHost.Instance ??= new GuiAppHost();
		var q = new QueryCore { QueryKind = ScriptLanguage.Statements };
		q.SetSource (source);
		return q;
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
		while (output.ToString().Contains ("started") == false) await Task.Delay (50);
		runner.Kill();
		result = await run.WaitAsync (TimeSpan.FromSeconds (30));
		Assert.True (result.Canceled);
		Assert.False (runner.IsRunning);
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
}
