using System;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Finds words: runs of letters, digits, '_' and the additional word characters; each standalone character is a word
	/// by itself, and other punctuation runs form words too.
	/// </summary>
	public class DefaultWordBreakFinder : IWordBreakFinder {

		private CharClass wordContainsAdditionalCharacters = new CharClass();
		private CharClass wordStandaloneCharacters = new CharClass();

		public CharClass WordContainsAdditionalCharacters {
			get { return this.wordContainsAdditionalCharacters; }
			set { this.wordContainsAdditionalCharacters = value ?? new CharClass(); }
		}

		public CharClass WordStandaloneCharacters {
			get { return this.wordStandaloneCharacters; }
			set { this.wordStandaloneCharacters = value ?? new CharClass(); }
		}

		public bool ShouldSerializeWordContainsAdditionalCharacters() {
			return this.wordContainsAdditionalCharacters.GetEnumerator().MoveNext();
		}

		public bool ShouldSerializeWordStandaloneCharacters() {
			return this.wordStandaloneCharacters.GetEnumerator().MoveNext();
		}

		// 0 = whitespace, 1 = word, 2 = punctuation, 3 = standalone, 4 = line break
		private int GetCharClass(char ch) {
			if (ch == '\n')
				return 4;
			if (this.wordStandaloneCharacters.Contains(ch))
				return 3;
			if (char.IsLetterOrDigit(ch) || (ch == '_') || this.wordContainsAdditionalCharacters.Contains(ch))
				return 1;
			if (char.IsWhiteSpace(ch))
				return 0;
			return 2;
		}

		public int FindCurrentWordStart(Document document, int offset) {
			offset = Math.Max(0, Math.Min(document.Length, offset));
			if (offset == 0)
				return 0;
			int charClass = this.GetCharClass(document[offset - 1]);
			if ((charClass == 3) || (charClass == 4))
				return offset - 1;
			while ((offset > 0) && (this.GetCharClass(document[offset - 1]) == charClass))
				offset--;
			return offset;
		}

		public int FindCurrentWordEnd(Document document, int offset) {
			offset = Math.Max(0, Math.Min(document.Length, offset));
			if (offset >= document.Length)
				return document.Length;
			int charClass = this.GetCharClass(document[offset]);
			if ((charClass == 3) || (charClass == 4))
				return offset + 1;
			while ((offset < document.Length) && (this.GetCharClass(document[offset]) == charClass))
				offset++;
			return offset;
		}

		public int FindNextWordStart(Document document, int offset) {
			offset = Math.Max(0, Math.Min(document.Length, offset));
			if (offset >= document.Length)
				return document.Length;
			int charClass = this.GetCharClass(document[offset]);
			if (charClass != 0)
				offset = this.FindCurrentWordEnd(document, offset);
			while ((offset < document.Length) && (this.GetCharClass(document[offset]) == 0))
				offset++;
			return offset;
		}

		public int FindPreviousWordStart(Document document, int offset) {
			offset = Math.Max(0, Math.Min(document.Length, offset));
			while ((offset > 0) && (this.GetCharClass(document[offset - 1]) == 0))
				offset--;
			return this.FindCurrentWordStart(document, offset);
		}

	}

}
