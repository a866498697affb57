using System;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Represents a type of tokens which may be merged.
	/// </summary>
	/// <remarks>Only <see cref="MergableToken"/>'s of the same type will ever be merged.  To identity a token with mergable instances its <see cref="TokenBase.Length"/> property is increased.</remarks>
	public class MergableToken : TokenBase {

		// Storage members
		private int                      length;
		/// <summary>
		/// Unlike the other two references, the flags are per instance, and SetFlag and the
		/// ContentDividerType setter change them.
		/// </summary>
		private LexicalParseFlags        lexicalParseFlags;
		/// <summary>
		/// Shared parse data supplies the ID, key, style, language, scope and comment or whitespace
		/// status.
		/// </summary>
		private ITokenLexicalParseData   lexicalParseData;
		private IToken                   parentToken;

		/// <summary>
		/// Initializes a new instance of the <see cref="MergableToken"/> class.
		/// </summary>
		/// <param name="startOffset">The start offset.</param>
		/// <param name="length">A length of text.</param>
		/// <param name="lexicalParseFlags">A bitwise combination of the <see cref="LexicalParseFlags"/> enumeration values.</param>
		/// <param name="parentToken">The parent token.</param>
		/// <param name="lexicalParseData">An <see cref="ITokenLexicalParseData"/> enumeration value which specifies the parse data to use.</param>
		public MergableToken(int startOffset, int length, LexicalParseFlags lexicalParseFlags, IToken parentToken, ITokenLexicalParseData lexicalParseData) : base(startOffset) {
			this.length = length;
			this.lexicalParseFlags = lexicalParseFlags;
			this.parentToken = parentToken;
			this.lexicalParseData = lexicalParseData;
		}
		
		/// <summary>
		/// Returns a clone of the token at the specified location and with the specified length.
		/// </summary>
		/// <param name="startOffset">The start offset of the cloned token.</param>
		/// <param name="length">The length of the cloned token.</param>
		/// <returns>A clone of the token.</returns>
		public override IToken Clone(int startOffset, int length) {
			// The clone keeps the flags, parent and parse data, so it compares equal to this token
			// under ParseDataEquals.
			return new MergableToken(startOffset, length, this.lexicalParseFlags, this.parentToken, this.lexicalParseData);
		}
		
		/// <summary>
		/// Gets or sets a value indicating whether the token divides the contents of its parent.
		/// </summary>
		/// <value>One of the <see cref="TokenContentDividerType"/> enumeration values.</value>
		public override TokenContentDividerType ContentDividerType {
			get {
				// A token has a contents divider type if any of the content divider flags have been set
				if ((this.lexicalParseFlags & LexicalParseFlags.ContentDividerMask) != 0x0000) {
					if ((this.lexicalParseFlags & LexicalParseFlags.ContentDividerAfter) == LexicalParseFlags.ContentDividerAfter)
						return TokenContentDividerType.After;									// ContentDividerAfter
					if ((this.lexicalParseFlags & LexicalParseFlags.ContentDividerBefore) == LexicalParseFlags.ContentDividerBefore)
						return TokenContentDividerType.Before;									// ContentDividerBefore
					if ((this.lexicalParseFlags & LexicalParseFlags.ContentDividerNone) == LexicalParseFlags.ContentDividerNone)
						return TokenContentDividerType.None;									// ContentDividerNone
				}
				return TokenContentDividerType.LexicalPatternGroup;
			}
			set {
				// Set/clear the flags
				this.SetFlag(LexicalParseFlags.ContentDividerBefore, value == TokenContentDividerType.Before);
				this.SetFlag(LexicalParseFlags.ContentDividerAfter, value == TokenContentDividerType.After);
				this.SetFlag(LexicalParseFlags.ContentDividerNone, value == TokenContentDividerType.None);
			}
		}
		
		/// <summary>
		/// Gets a value indicating whether the token divides the contents of its parent.
		/// </summary>
		/// <value>One of the <see cref="TokenContentDividerType"/> enumeration values.</value>
		public override TokenContentDividerType ContentDividerTypeResolved {
			get {
				TokenContentDividerType result = this.ContentDividerType;
				// LexicalPatternGroup resolves through the shared parse data to After when
				// IsContentDivider is set, and to None otherwise.
				if (result == TokenContentDividerType.LexicalPatternGroup) {
					if (this.lexicalParseData.IsContentDivider)
						return TokenContentDividerType.After;
					else
						return TokenContentDividerType.None;
				} else
					return result;
			}
		}
		
		/// <summary>
		/// Gets a value indicating the <see cref="ILexicalState"/> in which the token was declared.
		/// </summary>
		public override ILexicalState DeclaringLexicalState {
			get {
				return this.lexicalParseData.LexicalState;
			}
		}

		/// <summary>
		/// Returns a value indicating whether the specified flag is set.
		/// </summary>
		/// <param name="flag">One of the <see cref="LexicalParseFlags"/> enumeration values.</param>
		/// <returns>
		/// 	<c>true</c> if the specified flag is set; otherwise, <c>false</c>.
		/// </returns>
		public override bool HasFlag(LexicalParseFlags flag) {
			// Every bit of the flag must be set, so passing a combined mask returns true only when
			// all of its bits are present.
			return (this.lexicalParseFlags & flag) == flag;
		}

		/// <summary>
		/// Gets the highlighting style the token should use.
		/// </summary>
		/// <value>The highlighting style the token should use.</value>
		public override HighlightingStyle HighlightingStyle {
			get {
				return this.lexicalParseData.HighlightingStyle;
			}
		}

		/// <summary>
		/// Gets the ID of the token.
		/// </summary>
		/// <value>The ID of the token.</value>
		public override int ID {
			get {
				return this.lexicalParseData.TokenID;
			}
		}
		
		/// <summary>
		/// Gets a value indicating whether the token is a comment.
		/// </summary>
		/// <value>A value indicating whether the token is a comment.</value>
		public override bool IsComment {
			get {
				return this.lexicalParseData.IsComment;
			}
		}
		
		/// <summary>
		/// Gets a value indicating whether the token is a whitespace.
		/// </summary>
		/// <value>A value indicating whether the token is a whitespace.</value>
		public override bool IsWhitespace {
			get {
				return this.lexicalParseData.IsWhitespace;
			}
		}

		/// <summary>
		/// Gets the key of the token.
		/// </summary>
		/// <value>The key of the token.</value>
		public override string Key {
			get {
				return this.lexicalParseData.TokenKey;
			}
		}

		/// <summary>
		/// Gets the language which contains the token.
		/// </summary>
		public override SyntaxLanguage Language {
			get {
				return this.lexicalParseData.Language;
			}
		}

		/// <summary>
		/// Gets or sets the length of the token.
		/// </summary>
		public override int Length {
			get {
				return this.length; 
			}
			set {
				this.length = value; 
			}
		}

		/// <summary>
		/// Gets the <see cref="ITokenLexicalParseData"/> instance used to store shared lexical parse data.
		/// </summary>
		/// <value>A <see cref="ITokenLexicalParseData"/> instance.</value>
		protected ITokenLexicalParseData LexicalParseData {
			get {
				return this.lexicalParseData;
			}
		}
		
		/// <summary>
		/// Gets a bitwise combination of the <see cref="LexicalParseFlags"/> enumeration values.
		/// </summary>
		protected LexicalParseFlags LexicalParseFlags {
			get {
				return this.lexicalParseFlags;
			}
		}

		/// <summary>
		/// Gets the <see cref="ILexicalScope"/> in which this language element resides, or <c>null</c> (<c>Nothing</c> in Visual Basic) if the element is not contained within a language scope.
		/// </summary>
		public override ILexicalScope LexicalScope {
			get {
				return this.lexicalParseData.LexicalScope;
			}
		}
		
		/// <summary>
		/// Gets a value indicating the <see cref="ILexicalState"/> the token transitions into.
		/// </summary>
		public override ILexicalState LexicalState {
			get {
				// A ScopeStart token takes its state from its parent. The parent's declaring state
				// transition is tried first, then the parent scope's transition child state, then
				// the parent's declaring state. With no parent, the language default state is
				// used.
				if (this.HasFlag(LexicalParseFlags.ScopeStart)) {
					if (this.parentToken != null) {
						if (this.parentToken.DeclaringLexicalState.LexicalStateTransitionLexicalState != null)
							return this.parentToken.DeclaringLexicalState.LexicalStateTransitionLexicalState;
						else if ((this.parentToken.LexicalScope != null) && ((object)this.parentToken.LexicalScope.LexicalStateTransition != null))
							return this.parentToken.LexicalScope.LexicalStateTransition.ChildLexicalState;
						else
							return this.parentToken.DeclaringLexicalState;
					}
					return this.Language.DefaultLexicalState;
				}
				else
					return this.lexicalParseData.LexicalState;
			}
		}

		/// <summary>
		/// Gets the nesting depth of the lexical element, describing how deeply nested the element is within the syntax tree that the document represents.
		/// </summary>
		public override int NestingDepth {
			get {
				int result = 0;
				IToken token = this.ParentToken;
				
				// Counts ancestors, so a token whose parent has no parent has depth 1. The loop
				// ends only when the chain reaches null.
				while (token != null) {
					result ++;
					token = token.ParentToken;
				}

				return result;
			}
		}

		/// <summary>
		/// Gets the parent token.
		/// </summary>
		public override IToken ParentToken {
			get {
				return this.parentToken;
			}
		}
		
		/// <summary>
		/// Returns a value indicating whether the caching data of this <see cref="IToken"/> equals the data of the specified <see cref="IToken"/>.
		/// </summary>
		/// <param name="token">An <see cref="IToken"/> to compare to this instance.</param>
		/// <returns><c>True</c> if the tokens' caching data are equal.</returns>
		/// <remarks>Distinct caching data between tokens prevents those tokens from being merged during the merge phase of <see cref="LexicalState.Parse"/>.  For example, if a token caches the number of identifiers found during a mid-parse, then the delegate for <see cref="ParseDataEquals"/> could ensure that subsequenct identifiers of differening number don't merge.</remarks>
		public override bool ParseDataEquals(IToken token) {
			// Tokens of any other type never compare equal. The parent is compared by reference
			// and the parse data with Equals.
			if (!(token is MergableToken))
				return false;
			else
				return (this.lexicalParseFlags == ((MergableToken)token).lexicalParseFlags)
					&& (this.parentToken == ((MergableToken)token).parentToken)
					&& this.lexicalParseData.Equals(((MergableToken)token).lexicalParseData);
		}

		/// <summary>
		/// Sets the specified flag to the specified value.
		/// </summary>
		/// <param name="flag">One of the <see cref="LexicalParseFlags"/> enumeration values.</param>
		/// <param name="setBit"><c>True</c> to set the flag; <c>false</c> to unset it.</param>
		public override void SetFlag(LexicalParseFlags flag, bool setBit) {
			// Clearing goes through short, so flag values are expected to fit in 16 bits.
			if (setBit)
				this.lexicalParseFlags |= flag;
			else
				this.lexicalParseFlags = (LexicalParseFlags)((short)this.lexicalParseFlags & (short)(~flag));
		}

	}
}
