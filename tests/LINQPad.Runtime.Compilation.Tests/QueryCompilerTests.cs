using LINQPad.ExecutionModel;
using Xunit;

namespace LINQPad.Runtime.Compilation.Tests;

public class QueryCompilerTests
{
	static QueryCore Query (ScriptLanguage kind, string source)
	{
		var q = new QueryCore { QueryKind = kind };
		q.SetSource (source);
		return q;
	}

	static async Task<QueryCompiler.CompileResult> CompileAsync (QueryCore q)
	{
		var compiler = TempFolder.Services.CreateQueryCompiler (q, null, null, new QueryCompilationOptions());
		return await compiler.CompileAsync();
	}

	[Fact]
	public async Task CSharpProgramCompilesAndRuns ()
	{
		using var tmp = new TempFolder();
		var q = Query (ScriptLanguage.Program, """
			void Main() => Result = Square (7).ToString();

			public static string Result;
			int Square (int x) => new Helper().Times (x, x);

			class Helper { public int Times (int a, int b) => a * b; }
			""");
		var compiler = TempFolder.Services.CreateQueryCompiler (q, null, null, new QueryCompilationOptions());
		Assert.IsType<CSharpQueryCompiler> (compiler);

		var result = await compiler.CompileAsync();
		Assert.True (result.Successful, string.Join ("\n", result.Diagnostics.Select (d => d.ToString())));

		var type = TempFolder.Load (result.AssemblyPath).GetType ("UserQuery");
		var uq = Activator.CreateInstance (type);
		type.GetMethod ("Main", BindingFlags.Instance | BindingFlags.NonPublic).Invoke (uq, null);
		Assert.Equal ("49", type.GetField ("Result").GetValue (null));
		Assert.True (File.Exists (Path.ChangeExtension (result.AssemblyPath, ".pdb")));
	}

	[Fact]
	public async Task CSharpStatementsErrorsReportTheUsersLine ()
	{
		var q = Query (ScriptLanguage.Statements, "using System.Text;\nvar sb = new StringBuilder();\nint x = \"text\";\nclass Foo { }");
		var result = await CompileAsync (q);

		var error = Assert.Single (result.Diagnostics, d => d.IsError);
		Assert.Equal ("CS0029", error.ID);
		Assert.True (error.Location.InActiveQuery);
		Assert.Equal (2, error.Location.Line);      // zero-based: the third line of the query
		Assert.Equal (8, error.Location.Column);
	}

	[Fact]
	public async Task CSharpStatementsWithAwaitGetAnAsyncMain ()
	{
		var q = Query (ScriptLanguage.Statements, "await Task.Delay (1);\nResultHolder.Value = 42;\npublic static class ResultHolder { public static int Value; }");
		var result = await CompileAsync (q);
		Assert.True (result.Successful, string.Join ("\n", result.Diagnostics.Select (d => d.ToString())));

		var asm = TempFolder.Load (result.AssemblyPath);
		var type = asm.GetType ("UserQuery");
		var main = type.GetMethod ("Main", BindingFlags.Instance | BindingFlags.NonPublic);
		await (Task)main.Invoke (Activator.CreateInstance (type), null);
		Assert.Equal (42, asm.GetType ("ResultHolder").GetField ("Value").GetValue (null));
	}

	[Fact]
	public async Task VBStatementsCompile ()
	{
		var q = Query (ScriptLanguage.VBStatements, "Dim words = New List(Of String) From {\"a\", \"b\"}\nDim joined = String.Join(\",\", words.Select(Function(w) w.ToUpper()))");
		var compiler = TempFolder.Services.CreateQueryCompiler (q, null, null, new QueryCompilationOptions());
		Assert.IsType<VBQueryCompiler> (compiler);
		var result = await compiler.CompileAsync();
		Assert.True (result.Successful, string.Join ("\n", result.Diagnostics.Select (d => d.ToString())));
		Assert.NotNull (TempFolder.Load (result.AssemblyPath).GetType ("UserQuery"));
	}

	[Fact]
	public async Task VBErrorIsOnTheUsersLine ()
	{
		var q = Query (ScriptLanguage.VBStatements, "Dim a = 1\nDim b As Integer = undefinedThing");
		var result = await CompileAsync (q);
		var error = Assert.Single (result.Diagnostics, d => d.IsError);
		Assert.Equal ("BC30451", error.ID);
		Assert.Equal (1, error.Location.Line);
	}

	[Fact]
	public async Task FSharpProgramParsesAndEmitsInProcess ()
	{
		using var tmp = new TempFolder();
		var q = Query (ScriptLanguage.FSharpProgram, "let square x = x * x\nlet answer = square 6 + 6\n");
		var compiler = TempFolder.Services.CreateQueryCompiler (q, null, null, new QueryCompilationOptions());
		Assert.IsType<FSharpQueryCompiler> (compiler);

		var parse = await compiler.ParseAsync();
		Assert.DoesNotContain (parse.Diagnostics, d => d.IsError);

		var result = await compiler.CompileAsync();
		Assert.True (result.Successful, string.Join ("\n", result.Diagnostics.Select (d => d.ToString())));
		// The query's top-level code is the entry point, which initializes its values.
		var asm = TempFolder.Load (result.AssemblyPath);
		asm.EntryPoint.Invoke (null, asm.EntryPoint.GetParameters().Length == 0 ? null : [Array.Empty<string>()]);
		var module = asm.GetTypes().Single (t => t.GetProperty ("answer") != null);
		Assert.Equal (42, module.GetProperty ("answer").GetValue (null));
	}

	[Fact]
	public async Task FSharpParseErrorIsOnTheUsersLine ()
	{
		var q = Query (ScriptLanguage.FSharpProgram, "let a = 1\nlet b = (2 +\n");
		var compiler = TempFolder.Services.CreateQueryCompiler (q, null, null, new QueryCompilationOptions());
		var parse = await compiler.ParseAsync();
		var error = parse.Diagnostics.First (d => d.IsError);
		Assert.InRange (error.Location.Line, 1, 2);
		// Parsing writes no file, so it leaves no folder for one.
		Assert.False (Directory.Exists (Path.GetDirectoryName (compiler.Program.QuerySourcePath)));
	}

	/// <summary>Runs a compiled query (UserQuery.Main, or F#'s entry point) and returns what it wrote.</summary>
	public static string Run (string assemblyPath)
	{
		var asm = TempFolder.Load (assemblyPath);
		var output = new StringWriter();
		var stdout = Console.Out;
		Console.SetOut (output);
		try
		{
			if (asm.GetType ("UserQuery") is { } type)
				type.GetMethod ("Main", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke (Activator.CreateInstance (type), null);
			else
				asm.EntryPoint.Invoke (null, asm.EntryPoint.GetParameters().Length == 0 ? null : [Array.Empty<string>()]);
		}
		finally { Console.SetOut (stdout); }
		return output.ToString().ReplaceLineEndings ("\n");
	}

	[Theory]
	[InlineData ("Expression", "new[] { 3, 1, 2 }.OrderBy (x => x)", "1\n2\n3\n")]
	[InlineData ("VBExpression", "{3, 1, 2}.OrderBy(Function(x) x)", "1\n2\n3\n")]
	[InlineData ("FSharpExpression", "[3; 1; 2] |> List.sort", "1\n2\n3\n")]
	// An object's public members, down to the depth given
	[InlineData ("Statements", "new { Name = \"Ann\", Tags = new[] { \"a\" }, Next = new { Tags = new[] { \"b\" } } }.Dump (\"people\", 2);",
		"people\n{ Name = Ann, Tags = [a], Next = { Tags = System.String[] } }\n")]
	// checked+ is honoured beside an optimize flag on the same directive line
	[InlineData ("Statements", "#LINQPad optimize+ checked+\nvar x = int.MaxValue;\ntry { x++; } catch (OverflowException) { Console.WriteLine (\"overflow\"); }", "overflow\n")]
	public async Task QueryDumpsWhatItReturns (string kind, string source, string expected)
	{
		using var tmp = new TempFolder();
		var q = TempFolder.Open (tmp.Write ("q.linq", $"<Query Kind=\"{kind}\" />\n\n{source}"));
		var result = await q.GetCompiler (false, false).CompileAsync();
		Assert.True (result.Successful, string.Join ("\n", result.Diagnostics.Select (d => d.ToString())));
		Assert.Equal (expected, Run (result.AssemblyPath));
	}

	/// <summary>
	/// A C# query that fails to parse gets the other kind suggested when its text looks like it: an expression that ends
	/// with a semicolon is statements; statements that end with neither a semicolon nor a block's brace (an object's
	/// brace, after which a semicolon is expected, doesn't count) are an expression.
	/// </summary>
	[Theory]
	[InlineData ("Expression", "var a = 1;", "Statements")]
	[InlineData ("Statements", "new[] { 1 }.Select (x => x)  // note", "Expression")]
	[InlineData ("Statements", "from x in new[] { 1, 2 }\nselect new { x, y = x * 2 }", "Expression")]
	[InlineData ("Statements", "if (true) { Console.WriteLine (1) }", null)]
	public async Task TextOfTheOtherKindGetsItSuggested (string kind, string source, string suggested)
	{
		var parse = await TempFolder.Services.CreateQueryCompiler (Query (Enum.Parse<ScriptLanguage> (kind), source), null, null, new QueryCompilationOptions()).ParseAsync();
		Assert.Equal (suggested, parse.SuggestedLanguageChange?.ToString());
	}

	[Fact]
	public void SqlQueryGetsNoCompiler () =>
		Assert.Null (TempFolder.Services.CreateQueryCompiler (Query (ScriptLanguage.SQL, "select 1"), null, null, new QueryCompilationOptions()));
}
