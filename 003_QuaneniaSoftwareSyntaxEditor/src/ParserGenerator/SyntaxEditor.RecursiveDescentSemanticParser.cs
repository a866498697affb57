using System;
using QuaneniaSoftware.Products.SyntaxEditor;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Parsing;

namespace QuaneniaSoftware.SyntaxEditor.ParserGenerator {
	/// <summary>
	/// Provides a semantic parser that processes a set of tokens, determines errors, and performs semantic validation.
	/// </summary>
	public abstract class RecursiveDescentSemanticParser {
		/// <summary>
		/// Base for generated recursive-descent parsers. Error recovery never advances past a
		/// language-change token that lies after the parse's starting offset.
		/// </summary>
		private int						initialOffset;
		private IRecursiveDescentLexicalParser 	lexicalParser;
		private int						multiMatchTokenCount;


		/// <summary>
		/// Gets the multi-match sets for the parser.
		/// </summary>
		/// <value>The multi-match sets for the parser.</value>
		protected abstract bool[,] MultiMatchSets { get; }


		/// <summary>
		/// Makes a note of a syntax error at the specified text range along with the specified message.
		/// </summary>
		/// <param name="textRange">The text range that the syntax error occurred at.</param>
		/// <param name="message">The message.</param>
		protected abstract void ReportSyntaxError(TextRange textRange, string message);


		/// <summary>
		/// Initializes a new instance of <see cref="RecursiveDescentSemanticParser"/>.
		/// </summary>
		/// <param name="lexicalParser">The <see cref="IRecursiveDescentLexicalParser"/> containing the tokens to parse.</param>
		public RecursiveDescentSemanticParser(IRecursiveDescentLexicalParser lexicalParser) {
			this.lexicalParser = lexicalParser;
			// The lexical parser must already be initialized, since LookAheadToken is read here.
			// Language changes at or before this offset are not treated as boundaries.
			this.initialOffset = this.LookAheadToken.StartOffset;
			// MultiMatchSets is a virtual member called from the constructor, so overrides run
			// before derived fields are set. The column count gives the number of token IDs
			// covered.
			this.multiMatchTokenCount = (this.MultiMatchSets != null ? this.MultiMatchSets.GetLength(1) : 0);
		}
		
		
		/// <summary>
		/// Advances the parser to the next token.
		/// </summary>
		/// <returns>The next token.</returns>
		protected virtual IToken AdvanceToNext() {
			return this.lexicalParser.GetNextToken();
		}


		/// <summary>
		/// Advances the parser until a token with the given ID is reached.
		/// </summary>
		/// <param name="tokenID">The ID of a token used to stop the parser.</param>
		/// <returns>Whether the specified token was reached.</returns>
		protected bool AdvanceToNext(int tokenID) {
			// Stops without consuming the target token, so the caller can still Match it. It also
			// stops at the end of input or at a language boundary and then returns false.
			while (!this.lexicalParser.IsAtEnd && !this.TokenIsLanguageChange(this.lexicalParser.LookAheadToken)) {
				if (this.lexicalParser.LookAheadToken.ID == tokenID)
					return true;
				else
					this.AdvanceToNext();
			}
			return false;
		}


		/// <summary>
		/// Advances the parser until a token in the given set of IDs is reached.
		/// </summary>
		/// <param name="tokenIDs">An array of token IDs used to stop the parser.</param>
		/// <returns>Whether one of the specified tokens was reached.</returns>
		protected bool AdvanceToNext(int[] tokenIDs) {
			while (!this.lexicalParser.IsAtEnd && !this.TokenIsLanguageChange(this.lexicalParser.LookAheadToken)) {
				if (Array.IndexOf(tokenIDs, this.lexicalParser.LookAheadToken.ID) != -1)
					return true;
				else
					this.AdvanceToNext();
			}
			return false;
		}
		
		
		/// <summary>
		/// Advances the parser until a token with an ID matching the ending token is reached.
		/// </summary>
		/// <param name="startTokenID">The ID of a token that starts a group.</param>
		/// <param name="endTokenID">The ID of a token that ends a group.</param>
		/// <returns>Whether the specified token was reached.</returns>
		protected bool AdvanceToNext(int startTokenID, int endTokenID) {
			// Level starts at 1 because the opening token is assumed already consumed. Nested
			// start/end pairs are balanced, so in "( ( ) )" it stops at the final ')'.
			int level = 1;
			
			// Like the other overloads, this one stops at language-change tokens.
			while (!this.lexicalParser.IsAtEnd && !this.TokenIsLanguageChange(this.lexicalParser.LookAheadToken)) {
				if (this.TokenIs(this.lexicalParser.LookAheadToken, startTokenID))
					level++;
				else if (this.TokenIs(this.lexicalParser.LookAheadToken, endTokenID))
					if (--level == 0)
						return true;

				this.AdvanceToNext();
			}
			return false;
		}
		

		/// <summary>
		/// Returns the look ahead token at the specified count.
		/// </summary>
		/// <param name="count">The amount to look ahead.  A count of 1 returns the current look ahead token.</param>
		/// <returns>The look ahead token at the specified count.</returns>
		protected IToken GetLookAheadToken(int count) {
			return this.lexicalParser.GetLookAheadToken(count);
		}


		/// <summary>
		/// Gets the text of the given token.
		/// </summary>
		/// <param name="token">The token to get text from.</param>
		/// <returns>The token text.</returns>
		protected string GetTokenText(IToken token) {
			return this.lexicalParser.GetSubstring(token.StartOffset, token.Length);
		}
		
		
		/// <summary>
		/// Gets whether the end of the text has been reached.
		/// </summary>
		/// <value>
		/// <see langword="true"/> if the end of the text has been reached; otherwise <see langword="false"/>.
		/// </value>
        protected bool IsAtEnd { get {
                return this.lexicalParser.IsAtEnd;
			}
		}
		

		/// <summary>
		/// Gets whether a given token is in a multi-match set.
		/// </summary>
		/// <param name="multiMatchSetIndex">The index of a multi-match set.</param>
		/// <param name="token">The lexical token to check.</param>
		/// <returns>
		/// <see langword="true"/> if the token is in the specified multi-match set; otherwise <see langword="false"/>.
		/// </returns>
		protected bool IsInMultiMatchSet(int multiMatchSetIndex, IToken token) {
			// IDs outside the table, including negative IDs, are treated as not in the set, which
			// avoids an out-of-range index.
			return ((token.ID >= 0) && (token.ID < this.multiMatchTokenCount) && (this.MultiMatchSets[multiMatchSetIndex, token.ID]) && (!this.TokenIsLanguageChange(token)));
		}


		/// <summary>
		/// Gets the <see cref="IRecursiveDescentLexicalParser"/> for use by this parser.
		/// </summary>
		/// <value>The <see cref="IRecursiveDescentLexicalParser"/> for use by this parser.</value>
		protected IRecursiveDescentLexicalParser LexicalParser {
			get {
				return this.lexicalParser;
			}
		}


		/// <summary>
		/// Gets the look ahead token.
		/// </summary>
		/// <value>The look ahead token.</value>
		protected IToken LookAheadToken {
			get {
				return this.lexicalParser.LookAheadToken;
			}
		}


		/// <summary>
		/// Gets the text of the look ahead token.
		/// </summary>
		/// <value>The text of the look ahead token.</value>
		protected string LookAheadTokenText { get {
				return this.lexicalParser.GetSubstring(this.lexicalParser.LookAheadToken.StartOffset, this.lexicalParser.LookAheadToken.Length);
			}
		}


		/// <summary>
		/// Determines whether the current token is a match for the specified <paramref name="tokenID"/>.
		/// </summary>
		/// <param name="tokenID">A token ID to match with the current token.</param>
		/// <returns>
		/// <see langword="true"/> if the current token is a match; otherwise <see langword="false"/>.
		/// </returns>
		/// <remarks>If a match occurs, the parser is advanced to the next token.</remarks>
		protected virtual bool Match(int tokenID) {
			if (this.TokenIs(this.lexicalParser.LookAheadToken, tokenID)) {
				this.AdvanceToNext();
				return true;
			}
			else {
				string temp = this.lexicalParser.GetTokenString(tokenID);
				// When the token has a display string, the message says that token was expected.
				// Otherwise a generic unexpected-token message is used.
				string error = ((temp != null) ? (temp + " " + SR.GetString("SemanticParserError_Expected")) : SR.GetString("SemanticParserError_UnexpectedToken"));
				this.ReportSyntaxError(error);
				return false;
			}
		}


		/// <summary>
		/// Gets the token that is beyond the look ahead token.
		/// </summary>
		/// <returns>The token that is beyond the look ahead token.</returns>
		protected IToken Peek() {
			return this.lexicalParser.Peek();
		}

		
		/// <summary>
		/// Gets the peek token.
		/// </summary>
		/// <value>The peek token.</value>
		protected IToken PeekToken { get {
				return this.lexicalParser.PeekToken;
			}
		}


		/// <summary>
		/// Makes a note of a syntax error with the given message.
		/// </summary>
		/// <param name="message">The message.</param>
		protected void ReportSyntaxError(string message) {
			TextRange errorRange;
			// When the next token is on a later line, the error is placed one character past the
			// end of the current token, on the line where the missing token belonged.
			if ((this.lexicalParser.LookAheadTokenIsOnDifferentLine) && (this.lexicalParser.Token != null))
				errorRange = new TextRange(this.lexicalParser.Token.EndOffset, this.lexicalParser.Token.EndOffset + 1);
			else
				errorRange = this.lexicalParser.LookAheadToken.TextRange;
			this.ReportSyntaxError(errorRange, message);
		}


		/// <summary>
		/// Starts peeking.
		/// </summary>
		protected void StartPeek() {
			this.lexicalParser.StartPeek();
		}


		/// <summary>
		/// Stops peeking.
		/// </summary>
		protected void StopPeek() {
			this.lexicalParser.StopPeek();
		}


		/// <summary>
		/// Gets the current token.
		/// </summary>
		/// <value>The current token.</value>
		protected IToken Token { get {
				return this.lexicalParser.Token;
			}
		}
		

		/// <summary>
		/// Determines whether the given token is a token with the specified ID.
		/// </summary>
		/// <param name="token">The number of a token to check.</param>
		/// <param name="tokenID">The token ID to compare against the token.</param>
		/// <returns>
		/// <see langword="true"/> if the given token has the specified token ID; otherwise <see langword="false"/>.
		/// </returns>
		protected bool TokenIs(IToken token, int tokenID) {
			return ((token.ID == tokenID) && (!this.TokenIsLanguageChange(token)));
		}


		/// <summary>
		/// Determines whether the given token is one of the tokens with any of the specified IDs.
		/// </summary>
		/// <param name="token">The number of a token to check.</param>
		/// <param name="tokenIDs">An array of token IDs to compare against the token.</param>
		/// <returns>
		/// <see langword="true"/> if the given token has any of the specified token IDs; otherwise <see langword="false"/>.
		/// </returns>
		protected bool TokenIs(IToken token, int[] tokenIDs) {
			return ((tokenIDs != null) && (Array.IndexOf(tokenIDs, token.ID) != -1) && (!this.TokenIsLanguageChange(token)));
		}


		/// <summary>
		/// Determines whether the given token is a language change token.
		/// </summary>
		/// <param name="token">The number of a token to check.</param>
		/// <returns>
		/// <see langword="true"/> if the given token is a language change token; otherwise <see langword="false"/>.
		/// </returns>
		protected bool TokenIsLanguageChange(IToken token) {
			// Only language changes after the parse start count. The change that began this parse
			// is ignored, so it is not treated as a boundary.
			return ((token.HasFlag(LexicalParseFlags.LanguageChange)) && (token.StartOffset > this.initialOffset));
		}


		/// <summary>
		/// Gets the text of the current token.
		/// </summary>
		/// <value>The text of the current token.</value>
		protected string TokenText { get {
				return this.lexicalParser.GetSubstring(this.lexicalParser.Token.StartOffset, this.lexicalParser.Token.Length);
			}
		}
	}
}
