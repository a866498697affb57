using System.Text;
using LINQPad.ExecutionModel;
using LINQPad.UI;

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
}
