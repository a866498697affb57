using System;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Base class that represents text tokens.
	/// </summary>
	public abstract class TokenBase : IToken {

		private int	startOffset;

		/// <summary>
		/// Clones the token with the specified parameters.
		/// </summary>
		/// <param name="startOffset">The new start document offset.</param>
		/// <param name="length">The new token length.</param>
		/// <returns>A new token.</returns>
		public abstract IToken Clone(int startOffset, int length);

		/// <summary>
		/// When implemented in a derived class, gets or sets the token content divider type.
		/// </summary>
		public abstract TokenContentDividerType ContentDividerType { get; set; }

		/// <summary>
		/// When implemented in a derived class, gets the resolved content divider type.
		/// </summary>
		public abstract TokenContentDividerType ContentDividerTypeResolved { get; }

		/// <summary>
		/// When implemented in a derived class, gets the declaring lexical state.
		/// </summary>
		public abstract ILexicalState DeclaringLexicalState { get; }

		/// <summary>
		/// When implemented in a derived class, checks the value of a specified lexical parser flag.
		/// </summary>
		/// <param name="flag">The <see cref="LexicalParseFlags"/> flag to be checked.</param>
		/// <returns><see langword="true"/> if the flag is set; otherwise, <see langword="false"/>.</returns>
		public abstract bool HasFlag(LexicalParseFlags flag);

		/// <summary>
		/// When implemented in a derived class, gets the token's highlight style.
		/// </summary>
		public abstract HighlightingStyle HighlightingStyle { get; }

		/// <summary>
		/// When implemented in a derived class, gets the token ID.
		/// </summary>
		public abstract int ID { get; }

		/// <summary>
		/// When implemented in a derived class, gets or sets the length of the token.
		/// </summary>
		public abstract int Length { get; set; }

		/// <summary>
		/// When implemented in a derived class, gets the token's closest lexical scope.
		/// </summary>
		public abstract ILexicalScope LexicalScope { get; }

		/// <summary>
		/// When implemented in a derived class, gets the lexical state.
		/// </summary>
		public abstract ILexicalState LexicalState { get; }

		/// <summary>
		/// When implemented in a derived class, gets the nesting depth of the token.
		/// </summary>
		public abstract int NestingDepth { get; }

		/// <summary>
		/// When implemented in a derived class, checks whether a specified token's parse data is equal to this token's parse data.
		/// </summary>
		/// <param name="token">A token instance to compare against.</param>
		/// <returns><see langword="true"/> if the tokens have identical parse data; otherwise, <see langword="false"/>.</returns>
		public abstract bool ParseDataEquals(IToken token);

		/// <summary>
		/// When implemented in a derived class, gets the token's parent token.
		/// </summary>
		public abstract IToken ParentToken { get; }

		/// <summary>
		/// When implemented in a derived class, sets the value of a specified lexical parser flag.
		/// </summary>
		/// <param name="flag">The <see cref="LexicalParseFlags"/> flag to be changed.</param>
		/// <param name="setBit"><see langword="true"/> to set the flag; otherwise, <see langword="false"/>.</param>
		public abstract void SetFlag(LexicalParseFlags flag, bool setBit);

		/// <summary>
		/// Initializes a new instance of the <see cref="TokenBase"/> class.
		/// </summary>
		/// <param name="startOffset">The start document offset.</param>
		public TokenBase(int startOffset) {
			// Only the start is stored here; the length comes from the derived class, so EndOffset
			// and TextRange follow it.
			this.startOffset = startOffset;
		}

		/// <summary>
		/// Gets the AutoCaseCorrectText
		/// </summary>
		public virtual string AutoCaseCorrectText {
			get { 
				return null;
			} 
		}

		/// <summary>
		/// Determines whether a specified offset is contained within the token.
		/// </summary>
		/// <param name="offset">The offset to verify.</param>
		/// <returns><see langword="true"/> if the offset is contained within the token; otherwise, <see langword="false"/>.</returns>
		public bool Contains(int offset) {
			// The range is half-open: a token at 10 with length 3 contains 10, 11 and 12 but not
			// 13.
			return ((offset >= startOffset) && (offset < this.EndOffset));
		}

		/// <summary>
		/// Gets the document offset one position after the end of the token text.
		/// </summary>
		public int EndOffset { 
			get { 
				// One past the last character, for example start 10 with length 3 gives 13.
				return (startOffset + this.Length);
			} 
		}

		/// <summary>
		/// Gets the status of the token as a comment.
		/// </summary>
		public virtual bool IsComment {
			get { 
				return false;
			} 
		}

		/// <summary>
		/// Gets whether the token is the document end token.
		/// </summary>
		public virtual bool IsDocumentEnd { 
			get { 
				return false;
			} 
		}

		/// <summary>
		/// Gets whether the token is invalid.
		/// </summary>
		public virtual bool IsInvalid { 
			get { 
				return false;
			} 
		}

		/// <summary>
		/// Gets whether the token is paired.
		/// </summary>
		public bool IsPaired { 
			get { 
				// True when the token is either a start or an end of a pair.
				return this.IsPairedStart || this.IsPairedEnd;
			} 
		}

		/// <summary>
		/// Gets whether the token is an end paired token, such as "}"
		/// </summary>
		public virtual bool IsPairedEnd { 
			get { 
				return false;
			} 
		}

		/// <summary>
		/// Gets whether the token is a start paired token, such as "{"
		/// </summary>
		public virtual bool IsPairedStart { 
			get { 
				return false; 
			} 
		}

		/// <summary>
		/// Gets the status of the token as a whitespace token.
		/// </summary>
		public virtual bool IsWhitespace {
			get { 
				return false;
			} 
		}

		/// <summary>
		/// Gets the identifying key.
		/// </summary>
		public virtual string Key {
			get { 
				return null;
			} 
		}

		/// <summary>
		/// Gets the token's declaring language.
		/// </summary>
		public virtual SyntaxLanguage Language {
			get { 
				// A token without a lexical state has no language, and
				// GetHighlightingStyleInternal then uses the calling language.
				if (this.LexicalState != null)
					return this.LexicalState.Language;
				return null;
			} 
		}

		/// <summary>
		/// Gets the unique identifier for the token's lexical state.  If the token has no lexical state, 0 is returned.
		/// </summary>
		public virtual int LexicalStateID {
			get { 
				if (this.LexicalState != null) {
					return this.LexicalState.ID;
				}
				// 0 stands for "no lexical state", so a real state should not use ID 0 if the two
				// must be told apart.
				return 0;
			} 
		}

		/// <summary>
		/// Gets the unique identifier for matching up paired tokens.
		/// </summary>
		public virtual int MatchingTokenID {
			get { 
				return 0;
			} 
		}

		/// <summary>
		/// Gets the document offset for the start of the token text.
		/// </summary>
		public int StartOffset {
			get {
				return startOffset;
			}
			set { 
				// Moving the start moves EndOffset and TextRange with it, since both are computed
				// from the current length.
				startOffset = value;
			} 
		}

		/// <summary>
		/// Gets the text range of the token.
		/// </summary>
		public TextRange TextRange {
			get {
				// Built fresh from the current start and length on every read.
				return new TextRange(startOffset, startOffset + this.Length);
			}
		}

		/// <summary>
		/// Returns a <see cref="String"/> that represents the current <see cref="TokenBase"/> instance.
		/// </summary>
		/// <returns>
		/// A <see cref="String"/> that represents the current <see cref="TokenBase"/> instance.
		/// </returns>
		public override string ToString() {
			return ToString(this.GetType().Name);
		}

		/// <summary>
		/// Returns a <see cref="String"/> that represents the current <see cref="TokenBase"/> instance, using a specified token description.
		/// </summary>
		/// <param name="tokenDescription">The token description to use.</param>
		/// <returns>
		/// A <see cref="String"/> that represents the current <see cref="TokenBase"/> instance, using a specified token description.
		/// </returns>
		public string ToString(string tokenDescription) {
			// Output looks like "[Name: key (10, 13)]"; a null key gives an empty field.
			return string.Format("[{0}: {1} ({2}, {3})]", tokenDescription, this.Key, startOffset, this.EndOffset);
		}

	}
}
