using System;

namespace QuaneniaSoftware.SyntaxEditor
{
	/// <summary>
	/// Represents a reader stream that reads a document a character or token at a time providing random access.
	/// </summary>
	public class TextStream : QuaneniaSoftware.ComponentModel.DisposableObject
	{

		/// <summary>
		/// offset is the character position, kept within 0 to document.Length. tokenIndex is a
		/// cached guess that UpdateCurrentToken checks again before any token is read.
		/// </summary>
		private int offset = -1;
		private int tokenIndex = -1;
		private Document document;
		/// <summary>
		/// Holds the token count from the last UpdateCurrentToken call.
		/// </summary>
		private int tokenCount;

		/// <summary>
		/// Initializes a new instance of the <see cref="TextStream" /> class.
		/// </summary>
		/// <param name="document">The <see cref="Document" /> whose token collection is to be wrapped by this stream.</param>
		public TextStream(Document document)
			: this(document, 0)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TextStream" /> class.
		/// </summary>
		/// <param name="document">The <see cref="Document" /> whose token collection is to be wrapped by this stream.</param>
		/// <param name="offset">The offset to position the stream.</param>
		public TextStream(Document document, int offset)
		{
			// Store the document
			this.document = document;

			// Set the reader position
			this.Offset = offset;

			// Set the token index
			this.tokenIndex = document.Tokens.IndexOf(offset);
		}

		/// <summary>
		/// Goes to the next token.
		/// </summary>
		/// <returns>True if succesful; otherwise, false.</returns>
		private bool BasicGoToNextToken()
		{
			// Increase the current position
			if (this.tokenIndex + 1 < this.document.Tokens.Count)
			{
				// Moving to a token also moves the character offset to that token's start, so the
				// two stay in step.
				this.Offset = this.document.Tokens[++this.tokenIndex].StartOffset;
				return true;
			}
			else
			{
				// Once past the last token, the offset goes to the document end. The return value
				// false tells token walkers to stop.
				if (this.offset < this.document.Length)
					this.Offset = this.document.Length;
				return false;
			}
		}

		/// <summary>
		/// Goes to the previous token.
		/// </summary>
		/// <returns>True if succesful; otherwise, false.</returns>
		private bool BasicGoToPreviousToken()
		{
			// Decrease the current position
			if (this.tokenIndex > 0)
			{
				this.Offset = this.document.Tokens[--this.tokenIndex].StartOffset;
				return true;
			}
			else
			{
				// At the first token, the stream goes to offset 0 and returns false.
				if (this.offset > 0)
					this.Offset = 0;
				return false;
			}
		}

		/// <summary>
		/// Updates the index of the current token.
		/// </summary>
		private void UpdateCurrentToken()
		{
			this.tokenCount = this.document.Tokens.Count;
			// A stale tokenIndex can be at or past the end after an edit. In that case the full
			// search below is used.
			if (this.tokenIndex < this.tokenCount)
			{
				// Check this token
				if (this.document.Tokens.TokenContains(this.tokenIndex, this.offset))
					return;

				// Check the next token
				if ((this.tokenIndex + 1 < this.tokenCount) && (this.document.Tokens.TokenContains(this.tokenIndex + 1, this.offset)))
				{
					// Moving forward one token at a time is the common case, so the next token is
					// tried before any search.
					this.tokenIndex++;
					return;
				}
				
				// Use a faster IndexOf() operation if the difference in offsets isn't too great
				if (Math.Abs(this.document.Tokens[this.tokenIndex].StartOffset - this.offset) < 50)
				{
					// For nearby offsets a relative search from the cached index is used. 50 is
					// the distance limit for that shortcut; past it a full search is done.
					this.tokenIndex = this.document.Tokens.IndexOfRelative(this.tokenIndex, this.offset);
					return;
				}
			}

			// The current reader position isn't contained in the current token, so find it through a complete IndexOf() search
			this.tokenIndex = this.document.Tokens.IndexOf(this.offset);
		}

		#region Public Instance Properties

		/// <summary>
		/// Gets the current character.
		/// </summary>
		public char Character
		{
			get
			{
				// Get the character
				return this.document[this.offset];
			}
		}

		/// <summary>
		/// Clones this object.
		/// </summary>
		/// <returns>Returns a copy of the current <see cref="TextStream" /> object.</returns>
		public virtual TextStream Clone()
		{
			// Return a copy of the current instance
			return this.document.GetTextStream(this.offset);
		}

		/// <summary>
		/// Performs object-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
		/// </summary>
		/// <param name="disposing">Indicates whether managed resources managed be disposed.</param>
		protected override void Dispose(bool disposing)
		{
			// Only the reference to the document is released. Any later call that touches the
			// document will then fail.
			if (disposing)
			{
				this.document = null;
				this.offset = 0;
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Gets the document.
		/// </summary>
		public Document Document
		{
			get
			{
				return this.document;
			}
		}

		/// <summary>
		/// Gets the document line.
		/// </summary>
		public DocumentLine DocumentLine
		{
			get
			{
				return this.document.Lines[this.DocumentLineIndex];
			}
		}

		/// <summary>
		/// Gets the document line index.
		/// </summary>
		public int DocumentLineIndex
		{
			get
			{
				return this.document.Lines.IndexOf(this.offset);
			}
		}

		/// <summary>
		/// Goes to the end of the document line.
		/// </summary>
		public void GoToCurrentDocumentLineEnd()
		{
			// Uses the public Document property, which returns the same reference as the field.
			this.Offset = this.Document.Lines[this.DocumentLineIndex].EndOffset;
		}
		
		/// <summary>
		/// Goes to the start of the document line.
		/// </summary>
		public void GoToCurrentDocumentLineStart()
		{
			this.Offset = this.Document.Lines[this.DocumentLineIndex].StartOffset;
		}

		/// <summary>
		/// Goes to the start of the token.
		/// </summary>
		public void GoToCurrentTokenStart()
		{
			this.Offset = this.Token.StartOffset;
		}

		/// <summary>
		/// Goes to the end of the current word.
		/// </summary>
		public bool GoToCurrentWordEnd()
		{
			int originalOffset = this.offset;

			// Find the word end
			this.Offset = this.document.Language.WordBreakFinder.FindCurrentWordEnd(this.document, this.offset);

			// Returns false when the word finder leaves the offset where it was, which also
			// happens at the document edges.
			return (this.offset != originalOffset);
		}

		/// <summary>
		/// Goes to beginning of the current word.
		/// </summary>
		public bool GoToCurrentWordStart()
		{
			int originalOffset = this.offset;

			// Find the word start
			this.Offset = this.document.Language.WordBreakFinder.FindCurrentWordStart(this.document, this.offset);

			return (this.offset != originalOffset);
		}

		/// <summary>
		/// Goes to the end of the document.
		/// </summary>
		public void GoToDocumentEnd()
		{
			this.Offset = this.document.Length;
		}
		
		/// <summary>
		/// Goes to the start of the document.
		/// </summary>
		public void GoToDocumentStart()
		{
			this.Offset = 0;
		}
		
		/// <summary>
		/// Goes to the start of the next document line.
		/// </summary>
		public void GoToNextDocumentLineStart()
		{
			// The target offset is one past the line's end. At the last line it is clamped to
			// document.Length by Offset.
			this.Offset = this.Document.Lines[this.DocumentLineIndex].EndOffset + 1;
		}

		/// <summary>
		/// Goes to the next token with the matching end token ID.
		/// </summary>
		/// <param name="startToken">The start <see cref="IToken" />.</param>
		public bool GoToNextMatchingToken(IToken startToken)
		{
			return startToken.IsPairedStart && this.GoToNextMatchingToken(startToken, startToken.MatchingTokenID);
		}
		
		/// <summary>
		/// Goes to the next token with the specified token ID.
		/// </summary>
		/// <param name="startToken">The start <see cref="IToken" />.</param>
		/// <param name="endTokenID">The ID of the ending paired token.</param>
		/// <remarks>The ID is provided as a parameter since colorizers may return different ID's.</remarks>
		public bool GoToNextMatchingToken(IToken startToken, int endTokenID)
		{
			IToken testToken;
			// The start token counts as the first open pair. Each further start token of the same
			// language nests one level deeper, and each end token closes one.
			int nestCount = 1;
			SyntaxLanguage parentLanguage = startToken.Language;
			
			// The search begins after the current token. It assumes the stream is positioned on
			// startToken.
			for (int i = this.TokenIndex + 1; i < this.document.Tokens.Count; i++)
			{
				// Get the token
				testToken = this.document.Tokens[i];

				// See if this token is the end of the start token
				if ((testToken.ID == endTokenID) && (testToken.Language == parentLanguage))
				{
					// Decrement nest count
					nestCount--;
					if (nestCount == 0)
					{
						// Success
						this.Offset = testToken.StartOffset;
						return true;
					}
					else
						if (nestCount < 0)
					{
						// Too many end tokens...  Can't match - just exit
						return false;
					}
				}
				
					// See if we need to increment the nest count
				else if ((testToken.ID == startToken.ID) && (testToken.Language == parentLanguage))
					nestCount++;
			}
			return false;
		}

		/// <summary>
		/// Goes to the next token that isn't whitespace or comment.
		/// </summary>
		public bool GoToNextNonWhitespaceOrCommentToken()
		{
			// The token index is refreshed first so the walk starts from the token that contains
			// the current offset.
			this.UpdateCurrentToken();
			while (this.BasicGoToNextToken())
			{
				if ((!this.Token.IsWhitespace) && (!this.Token.IsComment))
					return true;
			}
			return false;
		}
		
		/// <summary>
		/// Goes to the next token that isn't whitespace.
		/// </summary>
		public bool GoToNextNonWhitespaceToken()
		{
			this.UpdateCurrentToken();
			while (this.BasicGoToNextToken())
			{
				if (!this.Token.IsWhitespace)
					return true;
			}
			return false;
		}
		
		/// <summary>
		/// Goes to the next token.
		/// </summary>
		public bool GoToNextToken()
		{
			this.UpdateCurrentToken();
			return this.BasicGoToNextToken();
		}

		/// <summary>
		/// Goes forward the specified number of tokens.
		/// </summary>
		/// <param name="count">The number of tokens.</param>
		public bool GoToNextToken(int count)
		{
			this.UpdateCurrentToken();
			// Stops early and returns false once the last token is passed. The tokens already
			// skipped are not undone.
			for (int i = 0; i < count; i ++)
				if (!this.BasicGoToNextToken())
					return false;
			return true;
		}

		/// <summary>
		/// Goes to the next token with an ID.
		/// </summary>
		/// <param name="id">The ID.</param>
		public bool GoToNextTokenWithID(int id)
		{
			this.UpdateCurrentToken();
			while (this.BasicGoToNextToken())
			{
				if (this.Token.ID == id)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Goes to the next token with an ID in a specified array.
		/// </summary>
		/// <param name="ids">The array of IDs.</param>
		public bool GoToNextTokenWithID(int[] ids)
		{
			this.UpdateCurrentToken();
			while (this.BasicGoToNextToken())
			{
				if (Array.IndexOf(ids, this.Token.ID) != -1)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Goes to the next token with a key.
		/// </summary>
		/// <param name="key">The key.</param>
		public bool GoToNextTokenWithKey(string key)
		{
			this.UpdateCurrentToken();
			while (this.BasicGoToNextToken())
			{
				if (this.Token.Key == key)
					return true;
			}
			return false;
		}
		
		/// <summary>
		/// Goes to beginning of next word.
		/// </summary>		
		public bool GoToNextWordStart()
		{
			int originalOffset = this.offset;

			// Find the next word start
			this.Offset = this.document.Language.WordBreakFinder.FindNextWordStart(this.document, this.offset);

			return (this.offset != originalOffset);
		}
		
		/// <summary>
		/// Goes to the end of the previous document line.
		/// </summary>
		public void GoToPreviousDocumentLineEnd()
		{
			// The target offset is one before the line start. On the first line it is clamped to 0
			// by Offset.
			this.Offset = this.Document.Lines[this.DocumentLineIndex].StartOffset - 1;
		}

		/// <summary>
		/// Goes to the previous token with the specified token ID.
		/// </summary>
		/// <param name="endToken">The end <see cref="IToken" />.</param>
		public bool GoToPreviousMatchingToken(IToken endToken)
		{
			return endToken.IsPairedEnd && this.GoToPreviousMatchingToken(endToken, endToken.MatchingTokenID);
		}
		
		/// <summary>
		/// Goes to the matching previous token.
		/// </summary>
		/// <param name="endToken">The end <see cref="IToken" />.</param>
		/// <param name="startTokenID">The ID of the starting paired token.</param>
		/// <remarks>The ID is provided as a parameter since colorizers may return different ID's.</remarks>
		public bool GoToPreviousMatchingToken(IToken endToken, int startTokenID)
		{
			IToken testToken;
			int nestCount = 1;
			SyntaxLanguage parentLanguage = endToken.Language;
			
			// This is the backward counterpart of the forward matching search. The roles of start
			// and end IDs are swapped.
			for (int i = this.TokenIndex - 1; i >= 0; i--)
			{
				// Get the token
				testToken = this.document.Tokens[i];
				
				// See if this token is the end of the start token
				if ((testToken.ID == startTokenID) && (testToken.Language == parentLanguage))
				{
					// Decrement nest count
					nestCount--;
					if (nestCount == 0)
					{
						// Success
						this.Offset = testToken.StartOffset;
						return true;
					}
					else
						if (nestCount < 0)
					{
						// Too many start tokens...  Can't match - just exit
						return false;
					}
				}
				
					// See if we need to increment the nest count
				else if ((testToken.ID == endToken.ID) && (testToken.Language == parentLanguage))
					nestCount++;
			}
			return false;
		}

		/// <summary>
		/// Goes to the previous token that isn't whitespace or comment.
		/// </summary>
		public bool GoToPreviousNonWhitespaceOrCommentToken()
		{
			this.UpdateCurrentToken();
			while (this.BasicGoToPreviousToken())
			{
				if ((!this.Token.IsWhitespace) && (!this.Token.IsComment))
					return true;
			}
			return false;
		}
		
		/// <summary>
		/// Goes to the previous token that isn't whitespace.
		/// </summary>
		public bool GoToPreviousNonWhitespaceToken()
		{
			this.UpdateCurrentToken();
			while (this.BasicGoToPreviousToken())
			{
				if (!this.Token.IsWhitespace)
					return true;
			}
			return false;
		}
		
		/// <summary>
		/// Goes to the previous token.
		/// </summary>
		public bool GoToPreviousToken()
		{
			this.UpdateCurrentToken();
			return this.BasicGoToPreviousToken();
		}
		
		/// <summary>
		/// Goes backwards the specified number of tokens.
		/// </summary>
		/// <param name="count">The number of tokens.</param>
		public bool GoToPreviousToken(int count)
		{
			this.UpdateCurrentToken();
			for (int i = 0; i < count; i ++)
				if (!this.BasicGoToPreviousToken())
					return false;
			return true;
		}

		/// <summary>
		/// Goes to the first previous token with an ID.
		/// </summary>
		/// <param name="id">The ID.</param>
		public bool GoToPreviousTokenWithID(int id)
		{
			this.UpdateCurrentToken();
			while (this.BasicGoToPreviousToken())
			{
				if (this.Token.ID == id)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Goes to the first previous token with an ID contained in a specified array.
		/// </summary>
		/// <param name="ids">The array of IDs.</param>
		public bool GoToPreviousTokenWithID(int[] ids)
		{
			this.UpdateCurrentToken();
			while (this.BasicGoToPreviousToken())
			{
				if (Array.IndexOf(ids, this.Token.ID) != -1)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Goes to the first previous token with a key.
		/// </summary>
		/// <param name="key">The key.</param>
		public bool GoToPreviousTokenWithKey(string key)
		{
			this.UpdateCurrentToken();
			while (this.BasicGoToPreviousToken())
			{
				if(this.Token.Key == key)
					return true;
			}
			return false;
		}
		
		/// <summary>
		/// Goes to beginning of previous word.
		/// </summary>		
		public bool GoToPreviousWordStart()
		{
			int originalOffset = this.offset;

			// Find the previous word start
			this.Offset = this.document.Language.WordBreakFinder.FindPreviousWordStart(this.document, this.offset);

			return (this.offset != originalOffset);
		}

		/// <summary>
		/// Gets whether the stream is positioned at the end of the document.
		/// </summary>
		public bool IsAtDocumentEnd
		{
			get
			{
				return (this.offset >= this.document.Length);
			}
		}
		
		/// <summary>
		/// Gets whether the stream is positioned at the end of a line.
		/// </summary>
		public bool IsAtDocumentLineEnd
		{
			get
			{
				return this.IsCharacterLineTerminator || this.IsAtDocumentEnd;
			}
		}
		
		/// <summary>
		/// Gets whether the stream is positioned at the start of a line.
		/// </summary>
		public bool IsAtDocumentLineStart
		{
			get
			{
				// The check is only against "\n", so with CR+LF text the start of a line is the
				// character after the "\n".
				return ((this.offset <= 0) || (this.document[this.offset - 1] == '\n'));
			}
		}
		
		/// <summary>
		/// Gets whether the stream is positioned at the start of the document.
		/// </summary>
		public bool IsAtDocumentStart
		{
			get
			{
				return (this.offset == 0);
			}
		}

		/// <summary>
		/// Gets whether the stream is positioned at the start of the current token.
		/// </summary>
		public bool IsAtTokenStart
		{
			get
			{
				return this.offset == this.Token.StartOffset;
			}
		}

		/// <summary>
		/// Gets whether the current character is a line terminator.
		/// </summary>
		public bool IsCharacterLineTerminator
		{
			get
			{
				// With CR+LF text, the "\r" is not seen as a line terminator; only the "\n" is.
				return (this.Character == '\n');
			}
		}

		/// <summary>
		/// Gets whether the current character is read-only.
		/// </summary>
		public bool IsCharacterReadOnly
		{
			get
			{
				// A zero-length range at the offset asks whether inserting text there is
				// read-only.
				return this.document.IsTextRangeReadOnly(new TextRange(this.offset, this.offset));
			}
		}

		/// <summary>
		/// Gets whether the current character is whitespace.
		/// </summary>
		public bool IsCharacterWhitespace
		{
			get
			{
				return char.IsWhiteSpace(this.Character);
			}
		}

		/// <summary>
		/// Gets the total number of characters in the document.
		/// </summary>
		public int Length
		{
			get
			{
				// Return the max
				return this.document.Length;
			}
		}

		/// <summary>
		/// Gets or sets the absolute current position of the stream.
		/// </summary>
		public int Offset
		{
			get
			{
				// Return the position
				return this.offset;
			}
			// The equality check runs before clamping. An out-of-range value that clamps to the
			// current offset still calls OnOffsetChanged.
			set
			{
				// Don't do anything if it hasn't changed
				if (this.offset == value)
					return;

				// Constrain the new position
				this.offset = Math.Max(0, Math.Min(this.document.Length, value));

				// Call any inheritors
				this.OnOffsetChanged();
			}
		}

		/// <summary>
		/// Called when the offset has changed.
		/// </summary>
		protected virtual void OnOffsetChanged()
		{
		}

		/// <summary>
		/// Peeks forward a character.
		/// </summary>
		/// <returns>The character.</returns>
		public char PeekCharacter()
		{
			// Return the character
			return this.document[this.offset];
		}

		/// <summary>
		/// Peeks back a character.
		/// </summary>
		/// <returns>The character.</returns>
		public char PeekCharacterReverse()
		{
			// At the document start, '\0' is returned instead of an exception, to mark that there
			// is no previous character.
			if (this.offset > 0)
				return this.document[this.offset - 1];
			else
				return '\0';	// Return a null character
		}

		/// <summary>
		/// Peeks forward a token.
		/// </summary>
		/// <returns>The token.</returns>
		public IToken PeekToken()
		{
			this.UpdateCurrentToken();
			return this.document.Tokens[this.tokenIndex];
		}

		/// <summary>
		/// Peeks back a token.
		/// </summary>
		/// <returns>The token.</returns>
		public IToken PeekTokenReverse()
		{
			this.UpdateCurrentToken();
			if (this.tokenIndex > 0)
				return this.document.Tokens[this.tokenIndex - 1];
			else
				return null;	// Return a null IToken
		}

		/// <summary>
		/// Returns a string containing a single Unicode character.
		/// </summary>
		/// <returns>The characters.</returns>
		/// <remarks>
		/// This method can be used to retrieve Unicode surrogates.  Otherwise, an attempt to
		/// just read the characters may result in a single invalid character.
		/// </remarks>
		public string ReadUnicodeCharacter()
		{
			char ch = this.document[this.offset];
			this.SeekCharacter(1);
			// A high surrogate is read together with the next character, so a character outside
			// the basic plane comes back as a single string.
			if (char.IsHighSurrogate(ch))
			{
				string result = new string(new char[] { ch, this.document[this.offset] });
				this.SeekCharacter(1);
				return result;
			}
			else
				return ch.ToString();
		}

		/// <summary>
		/// Reads the next character.
		/// </summary>
		/// <returns>The character.</returns>
		public char ReadCharacter()
		{
			char ch = this.document[this.offset];
			this.SeekCharacter(1);
			return ch;
		}
		
		/// <summary>
		/// Reads the prior character.
		/// </summary>
		/// <returns>The character.</returns>
		public char ReadCharacterReverse()
		{
			if (this.offset > 0)
			{
				this.SeekCharacter(-1);
				return this.document[this.offset];
			}
			else
				return '\0';	// Return a null character
		}

		/// <summary>
		/// Reads the next token.
		/// </summary>
		/// <returns>The token.</returns>
		public IToken ReadToken()
		{
			IToken token = this.PeekToken();
			this.SeekToken(1);
			return token;
		}
		
		/// <summary>
		/// Reads the prior token.
		/// </summary>
		/// <returns>The token.</returns>
		public IToken ReadTokenReverse()
		{
			this.UpdateCurrentToken();
			if (this.tokenIndex > 0)
			{
				this.SeekToken(-1);
				return this.document.Tokens[this.tokenIndex];
			}
			else
				return null;	// Return a null IToken
		}

		/// <summary>
		/// Seeks a character.
		/// </summary>
		/// <param name="delta">The number of characters to move.</param>
		public void SeekCharacter(int delta)
		{
			// Clamping here and again in the Offset setter keeps reads at the document end from
			// moving past Length.
			if (delta > 0)
				this.Offset = Math.Min(this.offset + delta, this.document.Length);
			else
				this.Offset = Math.Max(this.offset + delta, 0);
		}

		/// <summary>
		/// Seeks a token.
		/// </summary>
		/// <param name="delta">The number of tokens to move.</param>
		public void SeekToken(int delta)
		{
			// Uses the cached index without refreshing it. Callers such as ReadToken refresh it
			// first, through PeekToken.
			this.TokenIndex = this.tokenIndex + delta;
		}

		/// <summary>
		/// Gets the current token.
		/// </summary>
		public IToken Token
		{
			get
			{
				this.UpdateCurrentToken();
				return this.document.Tokens[this.tokenIndex];
			}
		}
		
		/// <summary>
		/// Gets or sets the index of the current token.
		/// </summary>
		public int TokenIndex
		{
			get
			{
				this.UpdateCurrentToken();
				return this.tokenIndex;
			}
			set
			{
				// Set the token index
				this.tokenIndex = Math.Max(0, Math.Min(this.document.Tokens.Count - 1, value));

				// Set the offset
				this.Offset = this.document.Tokens[this.tokenIndex].StartOffset;
			}
		}

		/// <summary>
		/// Gets the text of the current token.
		/// </summary>
		public string TokenText
		{
			get
			{
				// The token text is normalized to "\n" line ends, unlike CalculateStatistics which
				// uses CR+LF.
				return this.document.GetSubstring(this.document.Tokens.GetTokenTextRange(this.TokenIndex), LineTerminator.Newline);
			}
		}

		#endregion
	}
}
