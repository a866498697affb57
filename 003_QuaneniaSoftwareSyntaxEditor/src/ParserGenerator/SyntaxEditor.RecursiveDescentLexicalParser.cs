using System.Collections;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Parsing;

namespace QuaneniaSoftware.SyntaxEditor.ParserGenerator {
	/// <summary>
	/// Provides a lexical parser that exposes properties to be used in a recursive-descent parser.
	/// </summary>
	public abstract class RecursiveDescentLexicalParser : IRecursiveDescentLexicalParser {
		/// <summary>
		/// Base lexer for recursive descent. It keeps the current token, one look-ahead token and a
		/// separate peek cursor. Reader Push/Pop pairs let it look ahead without consuming input.
		/// </summary>
		private IToken			currentToken;
		private int				currentTokenLineIndex;
		private IToken			lookAheadToken;
		private IToken			peekToken;
		private Stack			peekStack = new Stack();
		private ITextBufferReader	reader;


		/// <summary>
		/// Called when the <see cref="GetNextToken"/> method requests the next token.
		/// </summary>
		/// <returns>The next token.</returns>
		protected abstract IToken GetNextTokenCore();


		/// <summary>
		/// Gets a <see cref="string"/> containing a source representation of the given token and its ID.
		/// </summary>
		/// <param name="tokenID">The ID of a token.</param>
		/// <returns>
		/// A <see cref="string"/> containing a source representation of the given token and its ID.
		/// If the ID is not recognized or no representation is available, a <see langword="null"/> reference is returned.
		/// </returns>
		public abstract string GetTokenString(int tokenID);


		/// <summary>
		/// Processes the child language.
		/// </summary>
		/// <returns>The next token after the child language.</returns>
		protected abstract IToken ProcessChildLanguage();
		

		/// <summary>
		/// Initializes a new instance of <see cref="RecursiveDescentLexicalParser"/>.
		/// </summary>
		/// <param name="reader">An <see cref="ITextBufferReader"/> to use for retrieving text.</param>
		public RecursiveDescentLexicalParser(ITextBufferReader reader) {
			this.reader = reader;
		}
		
		
		/// <summary>
		/// Returns the look ahead token at the specified count.
		/// </summary>
		/// <param name="count">The amount to look ahead.  A count of 1 returns the current look ahead token.</param>
		/// <returns>The look ahead token at the specified count.</returns>
		public IToken GetLookAheadToken(int count) {
			// Count 1, or anything lower, returns the cached look-ahead. Count 3 reads two more
			// tokens past it and then restores the reader position.
			if ((count = count - 1) <= 0)
				return this.lookAheadToken;
			
			// Peek at the specified offset
			this.reader.Push();
			
			IToken peekToken = null;
			while (count-- > 0)
				peekToken = this.GetNextTokenCore();
			
			this.reader.Pop();
			// Returns null when count exceeds 1 but no token is read, which cannot happen after
			// the decrement. Lexical-state transition tokens are not skipped here, unlike in
			// GetNextToken.
			return peekToken;
		}


		/// <summary>
		/// Gets the next token.
		/// </summary>
		/// <returns>The next token.</returns>
		public IToken GetNextToken() {
			// Pop all pushed tokens
			this.reader.PopAll();

			this.currentToken = this.lookAheadToken;
			// The line index is recorded before the next read, so LookAheadTokenIsOnDifferentLine
			// compares the current token's line against the reader's line after the look-ahead.
			this.currentTokenLineIndex = this.reader.LineIndex;

			// Get the look ahead token
			this.lookAheadToken = this.GetNextTokenCore();

			// Check for lexical state transition token
			if ((this.lookAheadToken.LexicalState != null) && (this.lookAheadToken.LexicalState.LexicalStateTransitionLexicalState != null))
				this.lookAheadToken = this.GetNextTokenCore();
			
			// Check for start of language (and process child)
			if (this.lookAheadToken.HasFlag(LexicalParseFlags.LanguageStart)) {
				// The token after the child language replaces the language-start token. It may
				// itself be a transition token, so it is checked again.
				this.lookAheadToken = this.ProcessChildLanguage();
				
				// Check for lexical state transition token
				if ((this.lookAheadToken.LexicalState != null) && (this.lookAheadToken.LexicalState.LexicalStateTransitionLexicalState != null))
					this.lookAheadToken = this.GetNextTokenCore();
			}

			// Return the current token
			return this.currentToken;
		}


		/// <summary>
		/// Gets a substring of the buffer.
		/// </summary>
		/// <param name="offset">The offset to start getting the string.</param>
		/// <param name="length">The length of the string to get.</param>
		/// <returns>The specified substring.</returns>
		public string GetSubstring(int offset, int length) {
			return this.reader.GetSubstring(offset, length);
		}


        /// <summary>
        /// Gets the first token in the text and initializes the associated properties.
        /// </summary>
        public void InitializeTokens() {
            // Primes the look-ahead. After this call Token is null and LookAheadToken is the first
            // token.
            this.GetNextToken();
        }


		/// <summary>
		/// Gets whether the end of the text has been reached.
		/// </summary>
		/// <value>
		/// <see langword="true"/> if the end of the text has been reached; otherwise <see langword="false"/>.
		/// </value>
        public virtual bool IsAtEnd {
            get {
                return this.reader.IsAtEnd;
			}
		}

		
		/// <summary>
		/// Gets the look ahead token.
		/// </summary>
		/// <value>The look ahead token.</value>
		public IToken LookAheadToken { get {
				return this.lookAheadToken;
			}
		}


		/// <summary>
		/// Gets whether the look ahead token is on a different line than the current token.
		/// </summary>
		/// <value>
		/// <see langword="true"/> if the look ahead token is on a different line than the current token; otherwise <see langword="false"/>.
		/// </value>
		public bool LookAheadTokenIsOnDifferentLine { get {
				return (this.currentTokenLineIndex != this.reader.LineIndex);
			}
		}


		/// <summary>
		/// Gets the token that is beyond the look ahead token.
		/// </summary>
		/// <returns>The token that is beyond the look ahead token.</returns>
		public IToken Peek() {
			// Returns the previous peek token and advances the peek cursor. StartPeek must have
			// been called first, because otherwise the reader position is not saved.
			IToken result = this.peekToken;
			this.peekToken = this.GetNextTokenCore();

			int nonEditableLanguageCount = 0;
			while (!this.peekToken.IsDocumentEnd) {
				if (this.peekToken.HasFlag(LexicalParseFlags.LanguageStart))
					nonEditableLanguageCount++;
				else if (this.peekToken.HasFlag(LexicalParseFlags.LanguageChange))
					nonEditableLanguageCount--;

				// Loop if a lexical transition token
				if ((nonEditableLanguageCount <= 0) && ((this.peekToken.LexicalState == null) || (this.peekToken.LexicalState.LexicalStateTransitionLexicalState == null)))
					break;
				else
					this.peekToken = this.GetNextTokenCore();
			}

			return result;
		}


		/// <summary>
		/// Gets the peek token.
		/// </summary>
		/// <value>The peek token.</value>
		public IToken PeekToken { get {
				return this.peekToken;
			}
		}


		/// <summary>
		/// Starts peeking.
		/// </summary>
		public void StartPeek() {
			this.reader.Push();

			// Nested peeks save the outer peek token. The first peek begins at the look-ahead
			// token.
			if (this.peekToken != null)
				this.peekStack.Push(this.peekToken);
			else
				this.peekToken = this.lookAheadToken;
		}


		/// <summary>
		/// Stops peeking.
		/// </summary>
		public void StopPeek() {
			// Each StopPeek must pair with a StartPeek, because the reader's position stack is
			// popped unconditionally.
			this.reader.Pop();

			if (this.peekStack.Count > 0)
				this.peekToken = (IToken)this.peekStack.Pop();
			else
				this.peekToken = null;
		}


		/// <summary>
		/// Gets the <see cref="ITextBufferReader"/> for this parser.
		/// </summary>
		/// <value>The <see cref="ITextBufferReader"/> for this parser.</value>
		public ITextBufferReader TextBufferReader { get {
				return this.reader;
			}
		}


		/// <summary>
		/// Gets the current token.
		/// </summary>
		/// <value>The current token.</value>
		public IToken Token { get {
				return this.currentToken;
			}
		}
	}
}
