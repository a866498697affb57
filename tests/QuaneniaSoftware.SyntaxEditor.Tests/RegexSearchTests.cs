using System;
using QuaneniaSoftware.SyntaxEditor;
using Xunit;

namespace QuaneniaSoftware.SyntaxEditor.Tests {

	/// <summary>
	/// The editor's own regular expressions, as the find job and the language patterns use them.
	/// </summary>
	public class RegexSearchTests {

		private static string Find(string text, string pattern, bool matchCase = true) {
			Document document = new Document();
			document.Text = text;
			TextRange match = document.FindReplace.FindNext(pattern, 0, matchCase, false, true);
			return (match.IsDeleted ? null : document.GetSubstring(match.StartOffset, match.Length));
		}

		[Theory]
		[InlineData("x abc1", "[a-c]+", "abc")]
		[InlineData("abc1", "[^a-z]", "1")]
		[InlineData("a 12345", "\\d{2,3}", "123")]
		[InlineData("the dogs bark", "(cat|dog)s?", "dogs")]
		[InlineData("a_b c", "\\w+ \\s c", "a_b c")]
		[InlineData("one\ntwo", "^two", "two")]
		[InlineData("cat concat", "\\bcat\\b", "cat")]
		[InlineData("x = 10.5;", "\\d+ (\\. \\d+)?", "10.5")]
		[InlineData("x a-b", "[a-]+", "a-")]
		public void PatternsMatchAsTheEngineDefines(string text, string pattern, string expected) {
			Assert.Equal(expected, Find(text, pattern));
		}

		[Fact]
		public void CaseIsIgnoredUnlessMatchCase() {
			Assert.Equal("ABC", Find("x ABC", "[a-c]+", false));
			Assert.Null(Find("x ABC", "[a-c]+", true));
		}

		[Fact]
		public void WordBoundaryRejectsAWordInsideAnother() {
			Assert.Null(Find("concatenate", "\\bcat\\b"));
		}

	}

}
