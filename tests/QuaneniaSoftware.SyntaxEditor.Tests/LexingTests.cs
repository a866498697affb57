using System;
using QuaneniaSoftware.SyntaxEditor;
using QuaneniaSoftware.SyntaxEditor.Addons.Dynamic;
using Xunit;

namespace QuaneniaSoftware.SyntaxEditor.Tests {

	public class LexingTests {

		private static Document CreateDocument(string languageName, string text) {
			Document document = new Document();
			document.Language = DynamicLanguageLoader.GetDynamicLanguage(languageName, 1f);
			document.Text = text;
			return document;
		}

		private static string StyleAt(Document document, string fragment) {
			IToken token = document.Tokens.GetTokenAtOffset(document.GetText(LineTerminator.Newline).IndexOf(fragment));
			return token.HighlightingStyle.Key;
		}

		[Fact]
		public void CSharpKeywordsStringsAndCommentsGetTheirStyles() {
			Document document = CreateDocument("CSharp", "public class A { string s = \"hi\"; int n = 0x1F; } // done\n/* block\nstill */ return");
			Assert.Equal("ReservedWordToken", document.Tokens.GetTokenAtOffset(0).Key);
			Assert.Equal("ReservedWordStyle", StyleAt(document, "class"));
			Assert.Equal("DefaultStyle", StyleAt(document, "A {"));
			Assert.Equal("StringDefaultStyle", StyleAt(document, "hi"));
			Assert.Equal("NumberStyle", StyleAt(document, "0x1F"));
			Assert.True(document.Tokens.GetTokenAtOffset(document.GetText(LineTerminator.Newline).IndexOf("done")).IsComment);
			Assert.Equal("CommentDefaultStyle", StyleAt(document, "still"));
			// The block comment ends at */, so the keyword after it is coloured again
			Assert.Equal("ReservedWordStyle", StyleAt(document, "return"));
		}

		[Fact]
		public void KeywordNeedsAWordBreakAfterIt() {
			// "classes" starts with the keyword "class" but is an identifier (the look-ahead fails)
			Document document = CreateDocument("CSharp", "classes class");
			Assert.Equal("IdentifierToken", document.Tokens.GetTokenAtOffset(0).Key);
			Assert.Equal("ReservedWordToken", document.Tokens.GetTokenAtOffset(8).Key);
		}

		[Fact]
		public void SqlKeywordsAreCaseInsensitiveAndStringsKeepDoubledQuotes() {
			Document document = CreateDocument("SQL", "select Name FROM T where Name = 'O''Brien' -- note");
			Assert.Equal("ReservedWordStyle", StyleAt(document, "select"));
			Assert.Equal("ReservedWordStyle", StyleAt(document, "FROM"));
			Assert.Equal("StringDefaultStyle", StyleAt(document, "Brien"));
			Assert.Equal("CommentDefaultStyle", StyleAt(document, "note"));
		}

		[Fact]
		public void XmlTagNamesAttributesAndTextDiffer() {
			Document document = CreateDocument("XML", "<root id=\"1\">text &amp; more<!-- note --></root>");
			Assert.Equal("TagNameStyle", StyleAt(document, "root"));
			Assert.Equal("TagAttributeStyle", StyleAt(document, "id"));
			Assert.Equal("TagAttributeValueStyle", StyleAt(document, "\"1\""));
			Assert.Equal("DefaultStyle", StyleAt(document, "text"));
			Assert.Equal("EntityStyle", StyleAt(document, "&amp;"));
			Assert.Equal("CommentDefaultStyle", StyleAt(document, "note"));
		}

		[Fact]
		public void JsonPropertyNamesDifferFromStringValues() {
			Document document = CreateDocument("JSON", "{ \"name\": \"text\", \"n\": -1.5e3 }");
			Assert.Equal("PropertyNameStyle", StyleAt(document, "\"name\""));
			Assert.Equal("StringStyle", StyleAt(document, "\"text\""));
			Assert.Equal("NumberStyle", StyleAt(document, "-1.5e3"));
		}

		[Theory]
		[InlineData("CSharp")]
		[InlineData("VBDotNet")]
		[InlineData("SQL")]
		[InlineData("XML")]
		[InlineData("JSON")]
		public void EveryShippedLanguageLoadsAndLexesItsExample(string name) {
			DynamicSyntaxLanguage language = DynamicLanguageLoader.GetDynamicLanguage(name, 1f);
			Document document = new Document();
			document.Language = language;
			document.Text = language.ExampleText;
			Assert.True(document.Tokens.Count > 3);
			bool coloured = false;
			for (int offset = 0; offset < document.Length; offset++) {
				HighlightingStyle style = document.Tokens.GetTokenAtOffset(offset).HighlightingStyle;
				if ((style != null) && (!style.ForeColor.IsEmpty))
					coloured = true;
			}
			Assert.True(coloured);
		}

		[Fact]
		public void PlainTextWordsAndNumbersStopBeforeAFinalCharacter() {
			Document words = new Document();
			words.Text = "end.";
			Assert.Equal(3, words.Tokens.GetTokenAtOffset(0).Length);
			Document numbers = new Document();
			numbers.Text = "12.";
			Assert.Equal(2, numbers.Tokens.GetTokenAtOffset(0).Length);
		}

		[Fact]
		public void UnknownLanguageNameIsRefused() {
			Assert.Throws<ArgumentException>(() => DynamicLanguageLoader.GetDynamicLanguage("Cobol", 1f));
		}

		[Fact]
		public void DarkBackgroundGetsLighterColours() {
			HighlightingStyle light = DynamicLanguageLoader.GetDynamicLanguage("CSharp", 1f).HighlightingStyles["ReservedWordStyle"];
			HighlightingStyle dark = DynamicLanguageLoader.GetDynamicLanguage("CSharp", 0f).HighlightingStyles["ReservedWordStyle"];
			Assert.True(dark.ForeColor.GetBrightness() > light.ForeColor.GetBrightness());
		}

	}

}
