using System;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a token that is identified by a lexical scope and an ID.
	/// </summary>
	public class LexicalScopeAndIDTokenLexicalParseData : ITokenLexicalParseData {
		#region Constructor
		private ILexicalScope lexicalScope;
		/// <summary>
		/// Stored as a byte, so IDs are limited to 0 through 255. TokenID widens it to int.
		/// </summary>
		private byte tokenID;

		#region LexicalScopeAndIDTokenLexicalParseData

		/// <summary>
		/// Initializes a new instance of the <see cref="LexicalScopeAndIDTokenLexicalParseData"/> class.
		/// </summary>
		/// <param name="lexicalScope">The <see cref="ILexicalScope"/> that identifies the set of 
		/// lexical tokens that owns the <c>tokenID</c>.</param>
		/// <param name="tokenID">The unique identity of the lexical token.</param>
		public LexicalScopeAndIDTokenLexicalParseData(ILexicalScope lexicalScope, byte tokenID) {
			this.lexicalScope = lexicalScope;
			this.tokenID = tokenID;
		}
		#endregion

		#endregion

		#region Overload operators

		/// <summary>
		/// Determines whether two <see cref="LexicalScopeAndIDTokenLexicalParseData" /> instances have the same value.
		/// </summary>
		/// <param name="obj">An <see cref="Object"/> that contains the <see cref="LexicalScopeAndIDTokenLexicalParseData"/> to compare with this instance.</param>
		/// <returns>
		/// 	<c>true</c> if the <c>LexicalScopeAndIDTokenLexicalParseData</c> is the same; otherwise, <c>false</c>.
		/// </returns>
		public override bool Equals(object obj) {
			// Check for null values and compare run-time types.
			if (obj == null || !(obj is LexicalScopeAndIDTokenLexicalParseData))
				return false;

			LexicalScopeAndIDTokenLexicalParseData castItem = (LexicalScopeAndIDTokenLexicalParseData)obj;
			// The scope is compared by reference, so equal IDs in different scope instances are
			// unequal.
			return ((this.tokenID == castItem.tokenID) && (this.lexicalScope == castItem.lexicalScope));
		}

		/// <summary>
		/// Computes a hash code for the current <see cref="LexicalScopeAndIDTokenLexicalParseData" />.
		/// </summary>
		/// <returns>
		/// A hash code for the current <c>LexicalScopeAndIDTokenLexicalParseData</c>.
		/// </returns>
		public override int GetHashCode() {
			// The hash uses only the token ID. This stays consistent with Equals, but equal IDs in
			// different scopes share a hash.
			return tokenID.GetHashCode();
		}
		#endregion

		#region HighlightingStyle

		/// <summary>
		/// Gets the <see cref="HighlightingStyle"/> to use.
		/// </summary>
		/// <value>The <see cref="HighlightingStyle"/> to use.</value>
		public HighlightingStyle HighlightingStyle {
			get {
				// This token kind carries no style of its own.
				return null;
			}
		}
		#endregion

		#region IsComment

		/// <summary>
		/// Gets a value indicating whether the token is a comment.
		/// </summary>
		/// <value><c>true</c> if the token is a comment; otherwise, <c>false</c>.</value>
		public virtual bool IsComment {
			get {
				return false;
			}
		}
		#endregion
		
		#region IsContentDivider

		/// <summary>
		/// Gets a value indicating whether the token is a content divider.
		/// </summary>
		/// <value><c>true</c> if the token is a content divider; otherwise, <c>false</c>.</value>
		public virtual bool IsContentDivider {
			get {
				return false;
			}
		}
		#endregion

		#region IsWhitespace

		/// <summary>
		/// Gets a value indicating whether the token is whitespace.
		/// </summary>
		/// <value><c>true</c> if the token is whitespace; otherwise, <c>false</c>.</value>
		public virtual bool IsWhitespace {
			get {
				return false;
			}
		}
		#endregion

		#region Language

		/// <summary>
		/// Gets the language that contains the lexical scope.
		/// </summary>
		/// <value>The language that contains the lexical scope.</value>
		public SyntaxLanguage Language {
			get {
				// Throws if the scope is null. Returns null while the scope's state has no
				// language.
				return lexicalScope.LexicalState.Language;
			}
		}
		#endregion

		#region LexicalScope

		/// <summary>
		/// Gets the lexical scope that identifies the set of lexical tokens.
		/// </summary>
		/// <value>The lexical scope that identifies the set of lexical tokens.</value>
		public ILexicalScope LexicalScope {
			get {
				return lexicalScope;
			}
		}
		#endregion
		
		#region LexicalState
		/// <summary>
		/// Gets the lexical state that identifies the set of lexical tokens.
		/// </summary>
		/// <value>The lexical state that identifies the set of lexical tokens.</value>
		public ILexicalState LexicalState {
			get {
				return lexicalScope.LexicalState;
			}
		}
		#endregion

		#region TokenID

		/// <summary>
		/// Gets the unique identity of the lexical token.
		/// </summary>
		/// <value>The unique identity of the lexical token.</value>
		public int TokenID {
			get {
				return tokenID;
			}
		}
		#endregion

		#region TokenKey

		/// <summary>
		/// Gets the unique key of the lexical token.
		/// </summary>
		/// <value>The unique key of the lexical token.</value>
		public string TokenKey {
			get {
				return null;
			}
		}
		#endregion

	}

}
