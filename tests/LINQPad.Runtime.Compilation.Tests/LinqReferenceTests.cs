using LINQPad.ExecutionModel;
using LINQPad.LanguageServices;
using Xunit;

namespace LINQPad.Runtime.Compilation.Tests;

public class LinqReferenceTests
{
	const string StatementsScript = """
		<Query Kind="Statements">
		  <Namespace>System.Globalization</Namespace>
		</Query>

		using System.Text;
		#LINQPad optimize+
		var loadedFrom = new StringBuilder ("B");
		public static class Shared { public static int Twice (int x) => 2 * x; }
		""";

	const string ProgramScript = """
		<Query Kind="Program" />

		void Main() { Console.WriteLine ("not injected"); }
		void OnInit() { }
		string Greet (string name) => "Hello " + name;
		#region private:: helpers
		string Secret() => "hidden";
		#endregion
		""";

	[Fact]
	public void StatementsScriptGivesSourceToInjectAndImports ()
	{
		using var tmp = new TempFolder();
		var path = tmp.Write ("B.linq", StatementsScript);
		var r = TempFolder.Services.LinqReferenceFromQuery (TempFolder.Open (path), 2);

		Assert.StartsWith ($"#line 1 \"{path}\" //#load\r\n", r.SourceToInject);
		Assert.Contains ("var loadedFrom = new StringBuilder (\"B\");", r.SourceToInject);
		Assert.Contains ("using System.Text;", r.ImportsToInject);
		// The type is compiled beside the host, with the script's namespaces and its line number (in the text, after the header).
		Assert.Contains ("public static class Shared", r.SourceToExternalize);
		Assert.Contains ("using System.Globalization;", r.SourceToExternalize);
		Assert.Contains ($"#line 4 \"{path}\" //#load", r.SourceToExternalize);
		Assert.True (r.Optimize);
		Assert.Equal (new HookMethods (2, false, false, false, false, false, false), r.HookMethods);
	}

	[Fact]
	public void ProgramScriptRenamesHooksDropsMainAndPrivateRegions ()
	{
		using var tmp = new TempFolder();
		var r = TempFolder.Services.LinqReferenceFromQuery (TempFolder.Open (tmp.Write ("C.linq", ProgramScript)), 3);

		Assert.Null (r.SourceToInject);
		Assert.Contains ("partial class UserQuery {", r.SourceToExternalize);
		Assert.Contains ("void OnInit3()", r.SourceToExternalize);
		Assert.DoesNotContain ("not injected", r.SourceToExternalize);
		Assert.DoesNotContain ("Secret", r.SourceToExternalize);
		Assert.Contains ("Greet", r.SourceToExternalize);
		Assert.Equal (new HookMethods (3, true, false, false, false, false, false), r.HookMethods);
	}

	[Fact]
	public void ScriptWithSyntaxErrorBecomesAnErrorOnItsLine ()
	{
		using var tmp = new TempFolder();
		var r = TempFolder.Services.LinqReferenceFromQuery (TempFolder.Open (tmp.Write ("Bad.linq", "<Query Kind=\"Statements\" />\n\nint a = 1;\nint b = (2 + ;\n")), 1);
		Assert.Contains ("#error #load-ed script has syntax errors", r.SourceToInject);
		// The #error sits on the line of the fault (line 2 of the text, after the #line 1 directive).
		var lines = r.SourceToInject.Split ("\r\n");
		Assert.StartsWith ("#error", lines[2]);
	}

	[Fact]
	public async Task HostQueryUsesWhatItLoads ()
	{
		using var tmp = new TempFolder();
		tmp.Write ("B.linq", StatementsScript);
		tmp.Write (Path.Combine ("lib", "C.linq"), ProgramScript);
		var host = TempFolder.Open (tmp.Write ("A.linq", """
			<Query Kind="Statements" />

			#load "B.linq"
			#load "lib/*.linq"
			Result.Value = Greet ("Ann") + " " + Shared.Twice (21) + " " + loadedFrom;
			public static class Result { public static string Value; }
			"""));
		Assert.True (host.HasLinqReferences);

		var compiler = (CSharpQueryCompiler)host.GetCompiler (forAnalysis: false, userObject: false);
		var result = await compiler.CompileAsync();
		Assert.True (result.Successful, string.Join ("\n", result.Diagnostics.Select (d => d.ToString())));
		Assert.Equal (2, compiler.LinqReferences.Length);

		var asm = TempFolder.Load (result.AssemblyPath);
		var type = asm.GetType ("UserQuery");
		type.GetMethod ("Main", BindingFlags.Instance | BindingFlags.NonPublic).Invoke (Activator.CreateInstance (type), null);
		Assert.Equal ("Hello Ann 42 B", asm.GetType ("Result").GetField ("Value").GetValue (null));
	}

	[Fact]
	public async Task ErrorInLoadedScriptPointsAtThatFile ()
	{
		using var tmp = new TempFolder();
		var loaded = tmp.Write ("Faulty.linq", "<Query Kind=\"Program\" />\n\nvoid Main() { }\nint Broken() => \"text\";\n");
		var host = TempFolder.Open (tmp.Write ("Host.linq", "<Query Kind=\"Statements\" />\n\n#load \"Faulty.linq\"\nint ok = 1;\n#load \"Missing.linq\"\n"));
		var result = await host.GetCompiler (false, false).CompileAsync();

		var inLoaded = Assert.Single (result.Diagnostics, d => d.ID == "CS0029");
		Assert.False (inLoaded.Location.InActiveQuery);
		Assert.Equal (loaded, inLoaded.Location.FilePath);
		Assert.Equal (1, inLoaded.Location.Line);
		// An unresolved #load is an error on its own line of the host.
		var missing = Assert.Single (result.Diagnostics, d => d.InvariantMessage.Contains ("Missing.linq"));
		Assert.True (missing.Location.InActiveQuery);
		Assert.Equal (2, missing.Location.Line);
	}

	/// <summary>The README's example needs no host: a script with #load compiles when no program hosts the runtime.</summary>
	[Fact]
	public async Task ScriptWithLoadCompilesWithoutAHost ()
	{
		using var tmp = new TempFolder();
		tmp.Write ("B.linq", StatementsScript);
		var appHost = AppHost.Instance;
		AppHost.Instance = null;
		try
		{
			var q = TempFolder.Open (tmp.Write ("A.linq", "<Query Kind=\"Statements\" />\n\n#load \"B.linq\"\nShared.Twice (21).Dump();\n"));
			var result = await q.GetCompiler (false, false).CompileAsync();
			Assert.True (result.Successful, string.Join ("\n", result.Diagnostics.Select (d => d.ToString())));
			Assert.Equal ("42\n", QueryCompilerTests.Run (result.AssemblyPath));
		}
		finally { AppHost.Instance = appHost; }
	}
}
