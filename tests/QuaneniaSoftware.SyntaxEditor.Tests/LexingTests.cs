using System;
using QuaneniaSoftware.SyntaxEditor;
using QuaneniaSoftware.SyntaxEditor.Addons.Dynamic;
using Xunit;

namespace QuaneniaSoftware.SyntaxEditor.Tests {

	public class LexingTests {

		[Fact]
		public void CSharpKeywordsStringsAndCommentsGetTheirTokens() {
			Document document = new Document();
			document.Language = DynamicLanguageLoader.GetDynamicLanguage("CSharp", 1f);
			document.Text = "public class A { string s = \"hi\"; } // done";
			IToken keyword = document.Tokens.GetTokenAtOffset(0);
			Assert.Equal("ReservedWordToken", keyword.Key);
			Assert.Equal("ReservedWordStyle", keyword.HighlightingStyle.Key);
			IToken stringToken = document.Tokens.GetTokenAtOffset(document.Text.IndexOf("hi"));
			Assert.Equal("StringDefaultStyle", stringToken.HighlightingStyle.Key);
			IToken comment = document.Tokens.GetTokenAtOffset(document.Text.IndexOf("done"));
			Assert.True(comment.IsComment);
		}

	}

}
