using System;

namespace QuaneniaSoftware.SyntaxEditor.Addons.PlainText {

	/// <summary>
	/// Parses lexical constructs in a <see cref="PlainTextSyntaxLanguage" />.
	/// </summary>
	internal class PlainTextLexicalParser : IMergableLexicalParser {

		// Private Methods (2) 

		private int ParseIdentifier(ITextBufferReader reader, char ch) {
			char nextChar = reader.Peek();
			// The loop looks one character ahead and stops before the first character that is not
			// part of the identifier, so nothing needs to be given back.
			while ((Char.IsLetterOrDigit(nextChar)) || (nextChar == '_')) {
				reader.Read();
				nextChar = reader.Peek();
			}
			return PlainTextTokenID.Identifier;
		}

		private int ParseNumber(ITextBufferReader reader, char ch) {
			// Only digits are accepted, so "12.5" lexes as Number "12", Default "." and Number
			// "5".
			while (Char.IsDigit(reader.Peek())) reader.Read();
			return PlainTextTokenID.Number;
		}

		// Public Methods (2) 

		/// <summary>
		/// Returns the default <see cref="ITokenLexicalParseData" /> for the specified <see cref="ILexicalState" />.
		/// </summary>
		/// <param name="reader">The <see cref="ITextBufferReader" /> to parse.</param>
		/// <param name="lexicalState">The <see cref="ILexicalState" /> for which this <see cref="ILexicalParser" /> is active.</param>
		/// <returns>A <see cref="ITokenLexicalParseData" />.</returns>
		public ITokenLexicalParseData GetLexicalStateDefaultTokenLexicalParseData(ITextBufferReader reader, ILexicalState lexicalState) {
			// One character is consumed so the reader always advances for a default token.
			reader.Read();
			return new LexicalStateAndIDTokenLexicalParseData(lexicalState, (byte)lexicalState.DefaultTokenID);
		}

		/// <summary>
		/// Finds the next valid <see cref="ITokenLexicalParseData" />.
		/// </summary>
		/// <param name="reader">The <see cref="ITextBufferReader" /> to parse.</param>
		/// <param name="lexicalState">The <see cref="ILexicalState" /> for which this <see cref="ILexicalParser" /> is active.</param>
		/// <param name="lexicalParseData">A <see cref="ITokenLexicalParseData" /> describing which data was parsed.</param>
		/// <returns>A <see cref="MatchType" /> indicating the type of match.</returns>
		public MatchType GetNextTokenLexicalParseData(ITextBufferReader reader, ILexicalState lexicalState, ref ITokenLexicalParseData lexicalParseData) {
			int foundTokenID = PlainTextTokenID.Invalid;
			char ch = reader.Read();

			// Identifiers start with a letter or underscore, and digits may follow. "a1" is one
			// identifier; "1a" is Number "1" then Identifier "a".
			if ((Char.IsLetter(ch)) || (ch == '_')) 
				foundTokenID = ParseIdentifier(reader, ch);
			else if (Char.IsDigit(ch))
				foundTokenID = ParseNumber(reader, ch);
			else {
				// Any other single character, such as punctuation, becomes a one-character Default
				// token.
				foundTokenID = PlainTextTokenID.Default;
				if (ch == '\n') 
					foundTokenID = PlainTextTokenID.LineTerminator;
				else if (Char.IsWhiteSpace(ch)) {
					while ((reader.Peek() != '\n') && (Char.IsWhiteSpace(reader.Peek()))) reader.Read();
					// A run of whitespace stops before '\n', so "\r\n" yields Whitespace "\r" then
					// LineTerminator "\n".
					foundTokenID = PlainTextTokenID.Whitespace;
				}
			}

			// The byte cast requires every PlainTextTokenID value to stay within 0–255.
			lexicalParseData = new LexicalStateAndIDTokenLexicalParseData(lexicalState, (byte)foundTokenID);
			// Every character yields some token, so the result is always ExactMatch.
			return MatchType.ExactMatch;
		}
	}
}
