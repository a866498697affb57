using LINQPad.UI;
using LINQPad.UI.Lexers;
using LINQPad.UI.Lexing;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Implementation;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Outlining;

namespace LINQPad.GUI.Tests;

public class EditorLanguageTests
{
	/// <summary>The outlining nodes of the document's text, once its language's parser has read the current text.</summary>
	static async Task<string[]> Outline (ISyntaxLanguage language, string text)
	{
		var doc = new CodeDocument { Language = language };
		doc.SetText (text);
		for (int i = 0; i < 500 && (doc.ParseData as IOutliningSource)?.Snapshot.Text != text; i++) await Task.Delay (10);
		var source = language.GetService<IOutliner> ().GetOutliningSource (doc.CurrentSnapshot);
		return source.Nodes.Select (n => doc.CurrentSnapshot.GetSubstring (n.Range)).ToArray ();
	}

	static ITextPositionRangeCollection Lines (int first, int last) => new TextPositionRangeCollection ([new (new TextPosition (first, 0), new TextPosition (last + 1, 0))]);

	/// <summary>
	/// F# lines are commented at their shared indent and uncommented again; F# blocks in braces, XML elements and JSON
	/// objects and arrays that span lines are outlined.
	/// </summary>
	[Fact]
	public async Task Comment_toggling_and_outlining_of_the_editor_languages ()
	{
		const string fsharp = "let f x =\n    seq {\n        yield x\n    }\n";
		var fs = new CodeDocument { Language = new FSharpSyntaxLanguage (new DocumentManager ()), AutoConvertTabsToSpaces = true };
		fs.SetText (fsharp);
		var commenter = fs.Language.GetService<ILineCommenter> ();
		commenter.Comment (fs.CurrentSnapshot, Lines (1, 3), new TextChangeOptions ());
		Assert.Equal ("let f x =\n    //seq {\n    //    yield x\n    //}\n", fs.CurrentSnapshot.Text);
		commenter.Uncomment (fs.CurrentSnapshot, Lines (1, 3), new TextChangeOptions ());
		Assert.Equal (fsharp, fs.CurrentSnapshot.Text);
		fs.UndoHistory.Undo ();
		Assert.Equal ("let f x =\n    //seq {\n    //    yield x\n    //}\n", fs.CurrentSnapshot.Text);

		Assert.Equal (["{\n        yield x\n    }"], await Outline (new FSharpSyntaxLanguage (new DocumentManager ()), fsharp));
		Assert.Equal (["b>\n    x\n  </b", "a>\n  <b>\n    x\n  </b>\n</a"], await Outline (new XmlSyntaxLanguage (), "<a>\n  <b>\n    x\n  </b>\n</a>"));
		Assert.Equal (["[\n    1,\n    2\n  ]", "{\n  \"a\": [\n    1,\n    2\n  ]\n}"], await Outline (new JsonSyntaxLanguage (), "{\n  \"a\": [\n    1,\n    2\n  ]\n}"));
	}

	/// <summary>JSON left unclosed at the end outlines every open object and array, not only the innermost.</summary>
	[Fact]
	public async Task Unclosed_JSON_outlines_every_open_opener () =>
		Assert.Equal (["[\n    1", "{\n  \"a\": [\n    1"], await Outline (new JsonSyntaxLanguage (), "{\n  \"a\": [\n    1"));

	/// <summary>
	/// An F# program with a line commented out and back in, in a document as the query editor sets it for F# (indents of
	/// spaces, as F# allows no tabs), still compiles and runs in the query process: first without the line's output, then with it.
	/// </summary>
	[Fact]
	public async Task Commented_and_uncommented_FSharp_program_still_runs ()
	{
		var doc = new CodeDocument { Language = new FSharpSyntaxLanguage (new DocumentManager ()), AutoConvertTabsToSpaces = true };
		doc.SetText ("let show x =\n    printfn \"%d\" x\n    printfn \"%d\" (x * 2)\nshow 21\n");
		AppHost.Instance ??= new GuiAppHost ();
		var query = new QueryCore { QueryKind = ScriptLanguage.FSharpProgram };
		using var runner = new QueryRunner (query);
		async Task<string> Run ()
		{
			query.SetSource (doc.CurrentSnapshot.Text);
			var result = await runner.RunAsync (null, false).WaitAsync (TimeSpan.FromSeconds (120));
			Assert.Null (result.Error);
			return result.Text.ReplaceLineEndings ("\n");
		}

		var commenter = doc.Language.GetService<ILineCommenter> ();
		commenter.Comment (doc.CurrentSnapshot, Lines (2, 2), new TextChangeOptions ());
		Assert.Equal ("    //printfn \"%d\" (x * 2)", doc.CurrentSnapshot.Lines[2].Text);
		Assert.Equal ("21\n", await Run ());
		commenter.Uncomment (doc.CurrentSnapshot, Lines (2, 2), new TextChangeOptions ());
		Assert.Equal ("21\n42\n", await Run ());
	}
}
