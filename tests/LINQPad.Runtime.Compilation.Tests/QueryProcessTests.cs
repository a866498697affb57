using LINQPad.ExecutionModel;
using LINQPad.RemoteGrid;
using Xunit;

namespace LINQPad.Runtime.Compilation.Tests;

/// <summary>Queries compiled here run in a query process (ProcessServer + LINQPad.Runtime) that ProcessClient starts.</summary>
public class QueryProcessTests
{
	static async Task<QueryRunResult> RunAsync (ProcessClient process, string source, bool resultsInGrids = false, ScriptLanguage kind = ScriptLanguage.Statements)
	{
		var q = new QueryCore { QueryKind = kind };
		q.SetSource (source);
		var compiler = TempFolder.Services.CreateQueryCompiler (q, null, null, new QueryCompilationOptions ());
		var compiled = await compiler.CompileAsync ();
		Assert.True (compiled.Successful, string.Join ("\n", compiled.Diagnostics.Select (d => d.ToString ())));
		return await process.RunAsync (compiler, compiled, resultsInGrids).WaitAsync (TimeSpan.FromSeconds (60));
	}

	[Fact]
	public async Task DumpOfAListAndAStringComesBackAsTextAndHtml ()
	{
		using var tmp = new TempFolder ();
		using var process = ProcessClient.Start (null, "dump test");
		var result = await RunAsync (process, "new List<int> { 1, 2, 3 }.Dump (\"Numbers\");\n\"hello\".Dump ();\nConsole.WriteLine (\"a < b\");");

		Assert.Null (result.Error);
		Assert.Equal ("Numbers\n1\n2\n3\nhello\na < b\n", result.Text.ReplaceLineEndings ("\n"));
		Assert.Equal ("<h4>Numbers</h4><table><tr><th>int</th></tr><tr><td>1</td></tr><tr><td>2</td></tr><tr><td>3</td></tr></table><div>hello</div><pre>a &lt; b\n</pre>",
			result.Html.ReplaceLineEndings ("\n"));
	}

	[Fact]
	public async Task DumpedTableIsReadSortedSearchedAndExportedThroughItsGridServer ()
	{
		using var tmp = new TempFolder ();
		using var process = ProcessClient.Start (null, "grid test");
		var result = await RunAsync (process, "new[] { new { Name = \"Carol\", Age = 35 }, new { Name = \"alice\", Age = 30 }, new { Name = \"Bob\", Age = 25 } }.Dump ();", true);

		Assert.Null (result.Error);
		var grid = Assert.Single (result.Grids);
		Assert.Equal (new[] { "Name", "Age" }, grid.Metadata.Fields.Select (f => f.HeaderText));
		Assert.Equal (typeof (int), grid.Metadata.Fields[1].SerializableValueType);
		Proxy<IGridServer> server = grid.GridServer;
		Assert.Equal (3, await server.Eval (g => g.GetItemCount ()));

		async Task<object[]> Record (int i) => RecordSerializer.Deserialize (await server.Eval (g => g.GetRecord (i)), rv => rv).Select (v => v.Value).ToArray ();
		Assert.Equal (new object[] { "Carol", 35 }, await Record (0));

		await server.Run (g => g.Sort (1));
		Assert.Equal (new object[] { "Bob", 25 }, await Record (0));
		Assert.Equal (new object[] { "Carol", 35 }, await Record (2));
		Assert.Equal (1, await server.Eval (g => g.Search (0, "AL")));

		var csv = tmp.File ("people.csv");
		Assert.True (await server.Eval (g => g.ToCsv (csv, new UIGridSelection (0, 2, [0, 1], true), true)));
		Assert.Equal ("Name,Age\nBob,25\nalice,30\nCarol,35\n", File.ReadAllText (csv).ReplaceLineEndings ("\n"));

		server.Disconnect ();
		await Assert.ThrowsAsync<ObjectDisposedException> (() => server.Eval (g => g.GetItemCount ()));
	}

	[Fact]
	public async Task ErrorComesBackWithItsLine_LongQueryIsCanceled_MonitorCountsWhatRan ()
	{
		using var tmp = new TempFolder ();
		using var first = ProcessClient.Start (null, "error test");
		var result = await RunAsync (first, "var x = 1;\n\nthrow new InvalidOperationException (\"boom \" + x);");
		Assert.Equal ("InvalidOperationException: boom 1", result.Error);
		Assert.Equal (2, result.ErrorLine);

		// The first start left a process ready for the next run.
		var hits = ProcessClient.CacheHits;
		Assert.True (ProcessClient.GetDefaultCachedLauncherProcess ().IsAlive);
		using var second = ProcessClient.Start (null, "cancel test");
		Assert.Equal (hits + 1, ProcessClient.CacheHits);
		Assert.True (second.CacheHit);
		Assert.Contains (second, ProcessClient.GetActiveInstances ());
		Assert.Equal ("cancel test", second.Description);

		var started = new TaskCompletionSource ();
		second.OutputReceived += (text, html) => started.TrySetResult ();
		var run = RunAsync (second, "Console.WriteLine (\"started\");\nwhile (true) Thread.Sleep (10);");
		await started.Task.WaitAsync (TimeSpan.FromSeconds (60));
		second.Cancel ();
		result = await run;

		Assert.True (result.Canceled);
		Assert.Equal ("started\n", result.Text.ReplaceLineEndings ("\n"));
		Assert.True (second.Process.WaitForExit (10000));
		Assert.DoesNotContain (second, ProcessClient.GetActiveInstances ());
		Assert.Contains (first, ProcessClient.GetActiveInstances ());
		Assert.True (first.MessagesReceived >= 2 && first.StartupTime > TimeSpan.Zero);
	}

	/// <summary>
	/// VB and F# name the query's source as C# does, so an error thrown on the query's third line comes back with that line; an
	/// expression's error that the runtime places on its whole statement comes back on the expression's first line.
	/// </summary>
	[Theory]
	[InlineData (ScriptLanguage.VBStatements, "Dim a = 1\nDim b = a + 1\nThrow New InvalidOperationException (\"boom \" & b)", "InvalidOperationException: boom 2", 2)]
	[InlineData (ScriptLanguage.FSharpProgram, "let a = 1\nlet b = a + 1\nfailwithf \"boom %d\" b\n", "Exception: boom 2", 2)]
	[InlineData (ScriptLanguage.Expression, "new int[0]\n\t.First ()", "InvalidOperationException: Sequence contains no elements", 0)]
	[InlineData (ScriptLanguage.FSharpExpression, "List.head\n  ([] : int list)", "ArgumentException: The input list was empty. (Parameter 'list')", 0)]
	public async Task ErrorsComeBackWithTheirLine (ScriptLanguage kind, string source, string error, int line)
	{
		using var tmp = new TempFolder ();
		using var process = ProcessClient.Start (null, "error line test");
		var result = await RunAsync (process, source, kind: kind);
		Assert.Equal (error, result.Error);
		Assert.Equal (line, result.ErrorLine);
	}

	/// <summary>A changed option reaches the very next run: the process started ahead with the old one is not used.</summary>
	[Fact]
	public async Task ChangedMaxRowsReachTheNextRunsGrid ()
	{
		using var tmp = new TempFolder ();
		const string source = "Enumerable.Range (1, 5).Dump ();";
		using (var first = ProcessClient.Start (null, "rows test"))
			Assert.Equal (5, await Assert.Single ((await RunAsync (first, source, true)).Grids).GridServer.Eval (g => g.GetItemCount ()));
		var max = UserOptions.Instance.MaxQueryRowsForGrid;
		UserOptions.Instance.MaxQueryRowsForGrid = 2;
		try
		{
			using var next = ProcessClient.Start (null, "rows test");
			Assert.Equal (2, await Assert.Single ((await RunAsync (next, source, true)).Grids).GridServer.Eval (g => g.GetItemCount ()));
		}
		finally { UserOptions.Instance.MaxQueryRowsForGrid = max; }
	}
}
