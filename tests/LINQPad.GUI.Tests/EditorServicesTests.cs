using LINQPad.LanguageServices;
using LINQPad.UI;
using QuaneniaSoftware.Text;

namespace LINQPad.GUI.Tests;

/// <summary>
/// What the query editor's C# services give (QueryEditor.SetDiagnostics after a run, the smart tag, quick info and Go to
/// Next Error call EditorServices): the diagnostics of the query's program as ranges of the editor's text, which the
/// margin marks; the code fixes at an error; quick info on a symbol; the next diagnostic.
/// </summary>
public class EditorServicesTests
{
	[Fact]
	public async Task Diagnostics_reach_the_margin_code_fixes_quick_info_and_next_error ()
	{
		AppHost.Instance ??= new GuiAppHost();
		const string source = "var a = ImmutableArray.Create (1, 2);\nConsole.WriteLine (42);\nundefinedName.Dump();\n";
		var query = new QueryCore { QueryKind = ScriptLanguage.Statements };
		query.SetSource (source);
		var doc = new CodeDocument();
		doc.SetText (source);

		// The run's compile: its errors become ranges of the editor's text, on the names that they are about.
		var compiler = query.GetCompiler (false, false);
		var compiled = await compiler.CompileAsync();
		var ranges = EditorServices.GetDiagnosticRanges (doc.CurrentSnapshot, compiled.Diagnostics);
		Assert.Equal (["ImmutableArray", "undefinedName"], ranges.Where (r => r.Diagnostic.IsError).Select (r => doc.CurrentSnapshot.GetSubstring (r.Range.TextRange)));

		// Go to Next Error (over the services' parse of the program) goes to the next error after the caret, and from the
		// last back to the first.
		var program = (RoslynProgram)compiler.Program;
		var parsed = await program.ParseAsync (default);
		var all = EditorServices.GetDiagnosticRanges (doc.CurrentSnapshot, parsed);
		int first = source.IndexOf ("ImmutableArray"), last = source.IndexOf ("undefinedName");
		Assert.Equal (last, EditorServices.GetNextDiagnosticOffset (all, first, false));
		Assert.Equal (first, EditorServices.GetNextDiagnosticOffset (all, last, false));

		// The smart tag at the type that isn't found offers its namespace; choosing it adds the namespace to the query.
		var data = await program.GetSemanticDataAsync();
		var fixes = EditorServices.GetCodeChangeSuggestions (doc.CurrentSnapshot, data.Compilation, parsed, first + 3);
		Assert.Equal (SuggestionKind.CodeFixError, fixes.Kind);
		Assert.Equal ((first, "ImmutableArray".Length), (fixes.SmartTagOffset, fixes.SmartTagLength));
		var fix = Assert.Single (fixes.Suggestions, s => s.Description == "using System.Collections.Immutable;");
		Assert.Equal (["System.Collections.Immutable"], fix.Todo().NamespacesToAdd);
		Assert.Null (EditorServices.GetCodeChangeSuggestions (doc.CurrentSnapshot, data.Compilation, parsed, last + 2));

		// Quick info on a method shows its declaration.
		Assert.Contains ("Console.WriteLine(int value)", EditorServices.GetQuickInfo (doc.CurrentSnapshot, data, source.IndexOf ("WriteLine") + 2));
	}
}
