using ICSharpCode.NRefactory;
using ICSharpCode.NRefactory.MetaData;
using ICSharpCode.NRefactory.Visitors;
using LINQPad.ExecutionModel.Debugging;
using Microsoft.Debugging.MdbgEngine;

namespace LINQPad.GUI.Tests;

public class DebuggerTests
{
	/// <summary>
	/// Starting a debug session (a query run with breakpoints, or a step, from its tab: QueryControl.Run → QueryRunner) attaches
	/// to the query process through the managed-debugger engine: there is none, the user is told so, and the query runs on.
	/// </summary>
	[Fact]
	public async Task Debugging_a_run_reports_that_no_debugging_engine_is_available_and_the_query_runs_on ()
	{
		AppHost.Instance ??= new GuiAppHost();
		var query = new QueryCore { QueryKind = ScriptLanguage.Statements };
		query.SetSource ("\"ran\".Dump();");
		using var runner = new LINQPad.UI.QueryRunner (query);
		(Exception Error, bool ShowUser)? reported = null;
		runner.DebugError += (ex, showUser) => reported = (ex, showUser);

		var result = await runner.RunAsync (null, false, debug: true, breakImmediately: true).WaitAsync (TimeSpan.FromSeconds (60));

		Assert.Equal (MDbgEngine.NoEngineMessage, reported?.Error.Message);
		Assert.True (reported?.ShowUser);
		Assert.Null (runner.DebugProcess);
		Assert.Null (result.Error);
		Assert.Equal ("ran\n", result.Text.ReplaceLineEndings ("\n"));
	}

	/// <summary>
	/// A breakpoint toggled on a line of the query (QueryControl.ToggleBreakpoint, the editor's indicator) is handed to the run
	/// (QueryControl.Run → QueryRunner), and set on the debugger's process at that line of the compiled program: after the
	/// generated lines (LineOffset) in VB's source, at the query's own line in C#'s (#line). Binding it needs the engine,
	/// which reports that there is none, and the query runs on.
	/// </summary>
	[Theory]
	[InlineData (ScriptLanguage.VBStatements, "Dim a = 1\nConsole.WriteLine (\"stop here\")", @"^LINQPadQuery\.vb$")]
	[InlineData (ScriptLanguage.Statements, "var a = 1;\nConsole.WriteLine (\"stop here\");", @"^LINQPadQuery\.cs$")]
	public async Task A_breakpoint_reaches_the_debugger_at_its_line_in_the_compiled_program (ScriptLanguage kind, string source, string file)
	{
		AppHost.Instance ??= new GuiAppHost();
		var query = new QueryCore { QueryKind = kind };
		query.SetSource (source);
		using var runner = new LINQPad.UI.QueryRunner (query);
		MDbgBreakpoint[] breakpoints = null;
		string reported = null;
		runner.DebugError += (ex, _) => { reported = ex.Message; breakpoints = runner.DebugProcess?.Process.Breakpoints.ToArray(); };

		var result = await runner.RunAsync (null, false, debug: true, breakpoints: [1]).WaitAsync (TimeSpan.FromSeconds (60));

		Assert.Null (result.Error);
		Assert.Equal (MDbgEngine.NoEngineMessage, reported);
		var breakpoint = Assert.Single (breakpoints);
		var program = query.LastRunCompiler.Program;
		Assert.Matches (file, Path.GetFileName (breakpoint.FileName));
		// The line in the file that the breakpoint names: the query's own text (C#), or the program's source (VB).
		var lines = (breakpoint.FileName == "LINQPadQuery.cs" ? source : program.Input.Source).Split ('\n');
		Assert.Equal (kind == ScriptLanguage.VBStatements, program.Input.EditorStartLine > 0);
		Assert.Equal (source.Split ('\n')[1], lines[breakpoint.LineNumber - 1].Trim());
		Assert.Null (runner.DebugProcess);
		Assert.Equal ("stop here\n", result.Text.ReplaceLineEndings ("\n"));
	}

	/// <summary>Watch expressions: parsed to a tree, and flagged when evaluating them would call code in the debuggee.</summary>
	[Theory]
	[InlineData ("customer.Name", false)]
	[InlineData ("(x + 1) * -y >= 10 && !done", false)]
	[InlineData ("orders[2].Total", false)]
	[InlineData ("list.Where(o => o.Total > 5)", null)]
	[InlineData ("this.ToArray()", true)]
	[InlineData ("Math.Max(a.Count(), 3)", true)]
	[InlineData ("a +", null)]
	public void Expressions_are_parsed_and_invocations_found (string expression, bool? hasSideEffects)
	{
		if (hasSideEffects == null)
		{
			var ex = Assert.Throws<FormatException> (() => ExpressionEvaluator.Parse (expression, SupportedLanguage.CSharp));
			Assert.StartsWith ("Invalid expression: ", ex.Message);
			return;
		}
		var node = ExpressionEvaluator.Parse (expression, SupportedLanguage.CSharp);
		var visitor = new HasSideEffectsVisitor();
		node.AcceptVisitor (visitor, null);
		Assert.Equal (hasSideEffects, visitor.HasSideEffects);
	}

	/// <summary>A property whose getter only returns a field is read from the field, without running code in the debuggee.</summary>
	[Fact]
	public void Trivial_getters_give_their_backing_field ()
	{
		Assert.Equal (0x04000012u, DebugMethodInfo.GetBackingFieldToken ([0x02, 0x7B, 0x12, 0x00, 0x00, 0x04, 0x2A]));
		Assert.Equal (0x04000003u, DebugMethodInfo.GetBackingFieldToken ([0x7E, 0x03, 0x00, 0x00, 0x04, 0x2A]));
		// ldarg.0; ldfld; ldc.i4.1; add; ret computes something: it is called.
		Assert.Null (DebugMethodInfo.GetBackingFieldToken ([0x02, 0x7B, 0x12, 0x00, 0x00, 0x04, 0x17, 0x58, 0x2A]));
	}

	/// <summary>How values and names are shown: type names without namespaces or arity, compiler-generated names hidden.</summary>
	[Fact]
	public void Type_and_member_names_are_shown_as_in_source ()
	{
		Assert.Equal ("Dictionary`2<String,List`1<Int32>>", "System.Collections.Generic.Dictionary`2<System.String,System.Collections.Generic.List`1<System.Int32>>".StripNamespaces());
		Assert.Equal ("Dictionary<String,List<Int32>>", "Dictionary`2<String,List`1<Int32>>".StripTypeParamNumbers());
		Assert.True ("<Main>b__0_0".IsCompilerGeneratedIdentifier());
		Assert.True ("VB$It".IsCompilerGeneratedIdentifier());
		Assert.False ("customer".IsCompilerGeneratedIdentifier());
		Assert.False ("".IsCompilerGeneratedIdentifier());
	}
}
