using LINQPad.ExecutionModel;
using LINQPad.SyntaxVisualizer;
using LINQPad.UI;

namespace LINQPad.GUI.Tests;

/// <summary>
/// The results panels besides Results (the output toolbar's IL and Syntax buttons, through AllCommands.SelectILPanel and
/// SelectSyntaxTreePanel; the SQL panel's text is checked with the run in QueryRunTests): what QueryControl shows in them
/// comes from its QueryRunner.
/// </summary>
public class ResultsPanelTests
{
	/// <summary>The IL panel decompiles the run's methods with the PDB: the locals keep their names, and each part links to its IL offset; Show Native Disassembly gives their x64 code.</summary>
	[Fact]
	public async Task IL_panel_shows_the_query_methods_with_their_IL_offsets_and_native_code ()
	{
		using var runner = new QueryRunner (QueryRunTests.Query (
			"void Main() => Sum (new[] { 1, 2 }).Dump();\nint Sum (int[] values)\n{\n\tint total = 0;\n\tforeach (var v in values) total += v;\n\treturn total;\n}", ScriptLanguage.Program));
		Assert.Null ((await runner.RunAsync (null, false).WaitAsync (TimeSpan.FromSeconds (60))).Error);

		var html = runner.GetILHtml();

		Assert.Contains ("<h4>UserQuery.Main</h4>", html);
		Assert.Contains ("<h4>UserQuery.Sum</h4>", html);
		Assert.Matches ("data-il='[0-9]+'", html);
		Assert.Contains (">total<", html);

		// Show Native Disassembly: the x64 code of the same methods; the thread that made it ends without crashing the program.
		var thread = new Thread (() => html = runner.GetNativeDisassemblyHtml());
		thread.Start();
		thread.Join();
		Assert.Contains ("<h4>UserQuery.Sum</h4>", html);
		Assert.Contains ("<span class='opcode'", html);
		Assert.Contains (">ret</span>", html);
	}

	/// <summary>Before any run, and after a run whose query did not compile, the IL panel says so.</summary>
	[Fact]
	public async Task IL_panel_before_a_run_or_after_a_compile_error_says_why_it_is_empty ()
	{
		using var runner = new QueryRunner (QueryRunTests.Query ("undefinedName.Dump();"));
		Assert.Equal ("<p>Run the query to see its IL.</p>", runner.GetILHtml());
		Assert.Equal ("<p>Run the query to see its IL.</p>", runner.GetNativeDisassemblyHtml());

		Assert.NotNull ((await runner.RunAsync (null, false)).Error);
		Assert.Equal ("<p>The query did not compile, so it has no IL.</p>", runner.GetILHtml());
	}

	/// <summary>The Syntax panel gets the Roslyn tree of the query's text, which its SyntaxWrapper nodes walk.</summary>
	[Fact]
	public async Task Syntax_panel_gets_the_query_syntax_tree ()
	{
		using var runner = new QueryRunner (QueryRunTests.Query ("var greeting = \"hello\";\ngreeting.Dump();"));

		var root = await runner.GetSyntaxRootAsync();

		var wrapper = SyntaxWrapper.Get (root.GetType().Assembly, root);
		Assert.Equal ("CompilationUnit", wrapper.TreeText);
		// A node's text is that of its tokens (the tree list's Text column shows the tokens'), without their trivia.
		string Text (SyntaxWrapper w) => w is SyntaxTokenWrapper ? w.SourceText : string.Concat (w.Children.Select (Text));
		var statements = Descendants (wrapper).Where (w => w.TreeText.EndsWith ("Statement")).Select (w => w.TreeText + ": " + Text (w)).ToArray();
		Assert.Contains ("LocalDeclarationStatement: vargreeting=\"hello\";", statements);
		Assert.Contains ("ExpressionStatement: greeting.Dump();", statements);
	}

	/// <summary>A SQL query has no syntax tree, so the Syntax panel shows its own message for it.</summary>
	[Fact]
	public async Task Syntax_panel_of_a_SQL_query_has_no_tree ()
	{
		using var runner = new QueryRunner (QueryRunTests.Query ("select 1", ScriptLanguage.SQL));
		Assert.Null (await runner.GetSyntaxRootAsync());
	}

	static IEnumerable<SyntaxWrapper> Descendants (SyntaxWrapper w) => w.Children.SelectMany (c => Descendants (c).Prepend (c));
}
