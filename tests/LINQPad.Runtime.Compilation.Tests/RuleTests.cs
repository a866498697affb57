using LINQPad.ExecutionModel;
using LINQPad.ExecutionModel.SelfContained;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Xunit;

namespace LINQPad.Runtime.Compilation.Tests;

/// <summary>The rules that the jobs rest on: hook signatures, literal escaping, edit merging, profiler thresholds.</summary>
public class RuleTests
{
	static MethodDeclarationSyntax Method (string code) =>
		(MethodDeclarationSyntax)CSharpSyntaxTree.ParseText (code, new CSharpParseOptions (kind: Microsoft.CodeAnalysis.SourceCodeKind.Script)).GetRoot().ChildNodes().Single();

	[Theory]
	[InlineData ("void OnInit() { }", true)]
	[InlineData ("static unsafe void OnStart() { }", true)]
	[InlineData ("public void OnInit() { }", false)]
	[InlineData ("void OnInit (int x) { }", false)]
	[InlineData ("static object ToDump (object o) => o;", true)]
	[InlineData ("object ToDump (object o) => o;", false)]
	public void HookMethodSignatures (string code, bool isHook) =>
		Assert.Equal (isHook, LinqReferenceResolver.HasHookMethodSignature (Method (code)));

	[Fact]
	public void EscapesStringsForEachLanguage ()
	{
		Assert.Equal ("\"a\\\"b\"", RoslynUtil.EscapeStringForLanguage ("a\"b", ScriptLanguage.Statements));
		Assert.Equal ("@\"a\"\"b\r\nc\"", RoslynUtil.EscapeStringForLanguage ("a\"b\r\nc", ScriptLanguage.Program));
		Assert.Equal ("\"a\"\"b\"", RoslynUtil.EscapeStringForLanguage ("a\"b", ScriptLanguage.VBStatements));
		Assert.Equal ("a\"b", RoslynUtil.EscapeStringForLanguage ("a\"b", ScriptLanguage.SQL));
		// The older QueryLanguage overload gives the same (it used to call itself).
		Assert.Equal ("\"a\\\"b\"", RoslynUtil.EscapeStringForLanguage ("a\"b", QueryLanguage.Expression));
	}

	[Fact]
	public void EditsApplyInOrderAndMustNotOverlap ()
	{
		Assert.Equal ("aXdYef", SelfContainedResult.ApplyEdits ("abcdef", [new TextEdit (4, 0, "Y"), new TextEdit (1, 2, "X")]));
		// An insertion and a replacement at one offset: the insertion goes first.
		Assert.Equal ("aIRd", SelfContainedResult.ApplyEdits ("abcd", [new TextEdit (1, 2, "R"), new TextEdit (1, 0, "I")]));
		Assert.Throws<InvalidOperationException> (() => SelfContainedResult.ApplyEdits ("abcdef", [new TextEdit (1, 3, "X"), new TextEdit (2, 1, "Y")]));
	}

	[Fact]
	public void ProfilerReportKeepsOnlyFrequentStacks ()
	{
		var text = RemoteProfiler.FormatTraces (new Dictionary<string, int> { ["often"] = 4990, ["rare"] = 4, ["some"] = 6 });
		Assert.StartsWith ("4990 (99.8%)\r\n\toften", text);
		Assert.Contains ("6 (0.1%)\r\n\tsome", text);
		Assert.DoesNotContain ("rare", text);
	}

	[Fact]
	public void StatementsBecomeAProgramWithAsyncMainWhenTheyAwait ()
	{
		var program = CSharpQueryCompiler.ConvertStatementsToProgram ("using System.Text;\nawait Task.Delay (1);\nvar sb = new StringBuilder();\nclass Foo { }",
			ScriptLanguage.Statements, "10.0", "\t", false, "\n", out bool needsTaskImport);
		Assert.Equal ("using System.Text;\n\nasync Task Main()\n{\n\tawait Task.Delay (1);\n\tvar sb = new StringBuilder();\n}\n\nclass Foo { }", program);
		Assert.True (needsTaskImport);
	}
}
