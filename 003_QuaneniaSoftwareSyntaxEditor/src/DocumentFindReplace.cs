using System;
using System.Text;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Finds and replaces text in a document, with plain text or the editor's regular expressions.
	/// </summary>
	public class DocumentFindReplace {

		private Document document;

		internal DocumentFindReplace(Document document) {
			this.document = document;
		}

		/// <summary>
		/// Compiles the find text: plain text is matched as is, a pattern with the editor's regular expression syntax.
		/// </summary>
		internal static RegexCode GetRegexCode(string findText, bool matchCase, bool useRegularExpressions) {
			CaseSensitivity caseSensitivity = (matchCase ? CaseSensitivity.Sensitive : CaseSensitivity.Insensitive);
			RegexNode node;
			if (useRegularExpressions)
				node = new RegexParser().ParsePattern(findText, true, false, caseSensitivity);
			else
				node = new RegexNode(RegexNodeType.StringExpression, findText, caseSensitivity);
			return new RegexCompiler().Compile(node, false);
		}

		/// <summary>
		/// Finds the next match from <paramref name="startOffset"/> (down to the start of the document when <paramref name="searchUp"/>).
		/// </summary>
		/// <returns>The range of the match, or <see cref="TextRange.Deleted"/> when there is none.</returns>
		public TextRange FindNext(string findText, int startOffset, bool matchCase, bool searchUp, bool useRegularExpressions) {
			if (String.IsNullOrEmpty(findText))
				return TextRange.Deleted;
			RegexCode regexCode = GetRegexCode(findText, matchCase, useRegularExpressions);
			int matchOffset, matchLength;
			FindReplaceGroupCollection groups;
			bool found;
			if (searchUp)
				found = this.document.SearchSemiBackward(regexCode, startOffset, 0, true, false, out matchOffset, out matchLength, out groups);
			else
				found = this.document.SearchForward(regexCode, startOffset, this.document.Length, true, false, out matchOffset, out matchLength, out groups);
			return (found ? new TextRange(matchOffset, matchOffset + matchLength) : TextRange.Deleted);
		}

		/// <summary>
		/// Replaces every match; returns how many were replaced. The replacements form one undo group.
		/// </summary>
		public int ReplaceAll(string findText, string replaceText, bool matchCase, bool useRegularExpressions) {
			if (String.IsNullOrEmpty(findText))
				return 0;
			RegexCode regexCode = GetRegexCode(findText, matchCase, useRegularExpressions);
			int count = 0;
			int offset = 0;
			this.document.UndoRedo.StartGroup(DocumentModificationType.Typing);
			try {
				while (offset <= this.document.Length) {
					int matchOffset, matchLength;
					FindReplaceGroupCollection groups;
					if (!this.document.SearchForward(regexCode, offset, this.document.Length, true, false, out matchOffset, out matchLength, out groups))
						break;
					this.document.ReplaceText(DocumentModificationType.Typing, matchOffset, matchLength, replaceText ?? String.Empty);
					count++;
					offset = matchOffset + (replaceText ?? String.Empty).Length + (matchLength == 0 ? 1 : 0);
				}
			}
			finally {
				this.document.UndoRedo.EndGroup();
			}
			return count;
		}

	}

}
