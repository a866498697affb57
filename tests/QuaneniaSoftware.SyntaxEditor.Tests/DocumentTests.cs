using System;
using System.IO;
using System.Text;
using QuaneniaSoftware.SyntaxEditor;
using Xunit;

namespace QuaneniaSoftware.SyntaxEditor.Tests {

	public class DocumentTests {

		[Fact]
		public void InsertDeleteAndReplaceChangeTheText() {
			Document document = new Document();
			document.Text = "hello world";
			document.InsertText(DocumentModificationType.Typing, 5, ",");
			document.DeleteText(DocumentModificationType.Delete, 0, 1);
			document.ReplaceText(DocumentModificationType.Typing, 6, 5, "there");
			Assert.Equal("ello, there", document.Text);
			Assert.Equal(1, document.Lines.Count);
		}

		[Fact]
		public void UndoAndRedoGoBackAndForthAGroupAtATime() {
			Document document = new Document();
			document.Text = "abc";
			document.InsertText(DocumentModificationType.Typing, 3, "d");
			document.UndoRedo.StartGroup(DocumentModificationType.Indent);
			document.InsertText(DocumentModificationType.Typing, 0, "\t");
			document.InsertText(DocumentModificationType.Typing, 0, "\t");
			document.UndoRedo.EndGroup();
			Assert.Equal("\t\tabcd", document.Text);

			document.UndoRedo.Undo();
			Assert.Equal("abcd", document.Text);
			document.UndoRedo.Undo();
			Assert.Equal("abc", document.Text);
			Assert.True(document.UndoRedo.CanRedo);
			document.UndoRedo.Redo();
			document.UndoRedo.Redo();
			Assert.Equal("\t\tabcd", document.Text);
			Assert.False(document.UndoRedo.CanRedo);
		}

		[Fact]
		public void FindNextFindsPlainTextAndPatternsForwardAndBackward() {
			Document document = new Document();
			document.Text = "one two one three";
			TextRange first = document.FindReplace.FindNext("one", 0, true, false, false);
			Assert.Equal(new TextRange(0, 3), first);
			TextRange second = document.FindReplace.FindNext("one", 1, true, false, false);
			Assert.Equal(new TextRange(8, 11), second);
			TextRange backward = document.FindReplace.FindNext("one", 7, true, true, false);
			Assert.Equal(new TextRange(0, 3), backward);
			TextRange pattern = document.FindReplace.FindNext("t[a-z]+e+", 0, true, false, true);
			Assert.Equal(new TextRange(12, 17), pattern);
			Assert.True(document.FindReplace.FindNext("ONE", 0, true, false, false).IsDeleted);
			Assert.Equal(new TextRange(0, 3), document.FindReplace.FindNext("ONE", 0, false, false, false));
		}

		[Fact]
		public void ReplaceAllReplacesEveryMatchAsOneUndoStep() {
			Document document = new Document();
			document.Text = "a-b-c";
			Assert.Equal(2, document.FindReplace.ReplaceAll("-", "+", true, false));
			Assert.Equal("a+b+c", document.Text);
			document.UndoRedo.Undo();
			Assert.Equal("a-b-c", document.Text);
		}

		[Fact]
		public void HtmlExportColoursTokensWithTheirStyles() {
			Document document = new Document();
			document.Language = DynamicLanguageLoader.GetDynamicLanguage("CSharp", 1f);
			document.Text = "return \"x\";";
			string html = document.GetTextAsHtml(HtmlExportType.InlineFragment, LineTerminator.Newline);
			Assert.Contains("return", html);
			Assert.Contains("color: #0000FF", html, StringComparison.OrdinalIgnoreCase);
			Assert.Contains("x", html);
		}

		[Fact]
		public void SpanIndicatorSearchWrapsToAnIndicatorOfTheGivenName() {
			Document document = new Document();
			document.Text = "one two three";
			SpanIndicatorLayer layer = new SpanIndicatorLayer("Marks", 0);
			document.SpanIndicatorLayers.Add(layer);
			layer.Add(new SpellingErrorSpanIndicator(), 0, 3);
			SpanIndicator error = layer.Add(new SyntaxErrorSpanIndicator(), 4, 3);
			Assert.Same(error, document.FindPreviousSpanIndicator(layer, 12, error.Name));
			Assert.Same(error, document.FindNextSpanIndicator(layer, 6, error.Name));
		}

		[Fact]
		public void SaveAndLoadKeepTheText() {
			string path = Path.Combine(Path.GetTempPath(), "syntaxeditor-test-" + Guid.NewGuid().ToString("N") + ".cs");
			try {
				Document document = new Document();
				document.Text = "line 1\nline 2";
				document.SaveFile(path, LineTerminator.CarriageReturnNewline);
				Assert.Equal("line 1\r\nline 2", File.ReadAllText(path));
				Document loaded = new Document();
				LineTerminator terminator = loaded.LoadFile(path);
				Assert.Equal("line 1\nline 2", loaded.GetText(LineTerminator.Newline));
				Assert.Equal(LineTerminator.CarriageReturnNewline, terminator);
			}
			finally {
				File.Delete(path);
			}
		}

	}

}
