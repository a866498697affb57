using System;

namespace QuaneniaSoftware.SyntaxEditor
{
	/// <summary>
	/// Represents a reader stream that reads a document a token at a time.
	/// </summary>
	public class TokenStream : QuaneniaSoftware.ComponentModel.DisposableObject
	{
		/// <summary>
		/// position ranges from -1, one before the first token, up to Count-1. Seek never moves it
		/// past the last token.
		/// </summary>
		private int position;
		private TokenCollection tokens;

		/// <summary>
		/// Initializes a new instance of the <see cref="TokenStream" /> class.
		/// </summary>		
		internal TokenStream(TokenCollection tokens)
			: this(tokens, 0)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TokenStream" /> class.
		/// </summary>		
		internal TokenStream(TokenCollection tokens, int position)
		{
			// Store the tokens
			this.tokens = tokens;

			// Set the reader position
			this.position = position;
		}

		#region Public Instance Methods
		
		/// <summary>
		/// Clones this object.
		/// </summary>
		/// <returns>
		/// Returns a copy of the current <see cref="TokenStream" /> object.
		/// </returns>		
		public TokenStream Clone()
		{
			// Return a copy of the current instance
			return this.tokens.Document.GetTokenStream(this.position);
		}

		/// <summary>
		/// Finds the next token in which the Key property matches the specified key.
		/// </summary>
		/// <param name="key">A System.String that specifies the key value to match.</param>
		/// <param name="forward">Determines whether to read forward or backwards.</param>
		/// <returns>True if the find was successful; otherwise, false.</returns>
		public bool Find(string key, bool forward)
		{
			if (forward)
			{
				// Read is called before each test, so the starting token itself is never matched
				// when searching forward.
				while (!this.IsDocumentEnd)
				{
					this.Read();
					// Reaching the last token counts as the document end, so the last token is
					// never matched in the forward direction.
					if ((!this.IsDocumentEnd) && (this.Peek().Key == key))
						return true;
				}
			}
			else
			{
				// ReadReverse moves back first and then reads, so the token at the starting
				// position is skipped when searching backward.
				while (this.position > 0)
				{
					if (this.ReadReverse().Key == key)
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Finds the next token in which the IsWhitespace property is set to false.
		/// </summary>
		/// <param name="forward">Determines whether to read forward or backwards.</param>
		/// <returns>True if the find was successful; otherwise, false.</returns>
		public bool FindNonWhitespace(bool forward)
		{
			if (forward)
			{
				while (!this.IsDocumentEnd)
				{
					this.Read();
					if ((!this.IsDocumentEnd) && (!this.Peek().IsWhitespace))
						return true;
				}
			}
			else
			{
				while (this.position > 0)
				{
					if (!this.ReadReverse().IsWhitespace)
						return true;
				}
			}
			return false;
		}

		#endregion
		
		#region Public Instance Properties

		/// <summary>
		/// Gets the <see cref="Document" /> whose token collection is being wrapped by this stream.
		/// </summary>
		public Document Document
		{
			get
			{
				return this.tokens.Document;
			}
		}

		/// <summary>
		/// Gets whether the stream is positioned at the end of the token collection.
		/// </summary>
		public bool IsDocumentEnd
		{
			get
			{
				// The stream is at the end once it reaches the last token, not after moving past
				// it. An empty collection counts as at the end.
				return this.position >= this.tokens.Count - 1;
			}
		}

		/// <summary>
		/// Gets the total number of tokens in the token collection.
		/// </summary>
		public int Length
		{
			get
			{
				// Return the total number of tokens
				return this.tokens.Count;
			}
		}

		/// <summary>
		/// Returns the next token in the stream without changing the current stream position.
		/// </summary>
		/// <returns>The next <see cref="IToken" />.</returns>
		public IToken Peek()
		{
			// Return the token
			return this.tokens[this.position];
		}

		/// <summary>
		/// Returns the previous token in the stream without changing the current stream position.
		/// </summary>
		/// <returns>The previous <see cref="IToken" />.</returns>
		public IToken PeekReverse()
		{
			// Return the token
			return this.tokens[this.position - 1];
		}

		/// <summary>
		/// Gets or sets the current position in the stream.
		/// </summary>
		public int Position
		{
			get
			{
				// Return the position
				return this.position;
			}
			set
			{
				// The value is not clamped, unlike Seek, so Peek and Read can index out of range
				// after this.
				this.position = value;
			}
		}

		/// <summary>
		/// Returns the next token in the stream and changes the current stream position.
		/// </summary>
		/// <returns>The next <see cref="IToken" />.</returns>
		public IToken Read()
		{
			// Get the token
			IToken token = this.tokens[this.position];

			// Increase the position
			this.Seek(1);

			// Return the token
			return token;
		}

		/// <summary>
		/// Returns the previous token in the stream and changes the current stream position.
		/// </summary>
		/// <returns>The previous <see cref="IToken" />.</returns>
		public IToken ReadReverse()
		{
			// Decrease the position
			this.Seek(-1);

			// Return the token
			return this.tokens[this.position];
		}

		/// <summary>
		/// Seeks inside the current stream.
		/// </summary>
		/// <param name="offset">A token offset relative to the current stream position.</param>
		public void Seek(int offset)
		{
			// Seek offset tokens
			this.position = (offset > 0 ? Math.Min(this.position + offset, this.tokens.Count - 1) : Math.Max(this.position + offset, -1));
		}

		#endregion
	}
}
