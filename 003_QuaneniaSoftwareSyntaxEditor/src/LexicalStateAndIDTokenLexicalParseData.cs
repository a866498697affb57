using System;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Represents a token that is identified by a lexical state and an ID.
	/// </summary>
	public class LexicalStateAndIDTokenLexicalParseData : ITokenLexicalParseData {
		#region Constructor
		private ILexicalState lexicalState;
		/// <summary>
		/// Stored as a byte, so IDs are limited to 0 through 255.
		/// </summary>
		private byte tokenID;

		#region LexicalStateAndIDTokenLexicalParseData

		/// <summary>
		/// Initializes a new instance of the <see cref="LexicalStateAndIDTokenLexicalParseData"/> class.
		/// </summary>
		/// <param name="lexicalState">The <see cref="ILexicalState"/> that identifies the set of 
		/// lexical tokens that owns the <c>tokenID</c>.</param>
		/// <param name="tokenID">The unique identity of the lexical token.</param>
		public LexicalStateAndIDTokenLexicalParseData(ILexicalState lexicalState, byte tokenID) {
			this.lexicalState = lexicalState;
			this.tokenID = tokenID;
		}
		#endregion
		#endregion

		#region Overload operators

		/// <summary>
		/// Determines whether two <see cref="LexicalStateAndIDTokenLexicalParseData" /> instances have the same value.
		/// </summary>
		/// <param name="obj">An <see cref="Object"/> that contains the <see cref="LexicalStateAndIDTokenLexicalParseData"/> to compare with this instance.</param>
		/// <returns>
		/// 	<c>true</c> if the <c>LexicalStateAndIDTokenLexicalParseData</c> is the same; otherwise, <c>false</c>.
		/// </returns>
		public override bool Equals(object obj) {
			// Check for null values and compare run-time types.
			if (obj == null || !(obj is LexicalStateAndIDTokenLexicalParseData))
				return false;

			LexicalStateAndIDTokenLexicalParseData castItem = (LexicalStateAndIDTokenLexicalParseData)obj;
			// The state is compared by reference, together with the ID.
			return ((this.tokenID == castItem.tokenID) && (this.lexicalState == castItem.lexicalState));
		}

		/// <summary>
		/// Computes a hash code for the current <see cref="LexicalStateAndIDTokenLexicalParseData" />.
		/// </summary>
		/// <returns>
		/// A hash code for the current <c>LexicalStateAndIDTokenLexicalParseData</c>.
		/// </returns>
		public override int GetHashCode() {
			// The hash uses only the token ID, so the same ID in different states shares a hash.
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
				return null;
			}
		}
		#endregion

		#region IsComment

		/// <summary>
		/// Gets a value indicating whether the token is a comment.
		/// </summary>
		/// <value><c>true</c> if the token is a comment; otherwise, <c>false</c>.</value>
		public bool IsComment {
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
		/// Gets the language that contains the lexical state.
		/// </summary>
		/// <value>The language that contains the lexical state.</value>
		public SyntaxLanguage Language {
			get {
				// Throws if the state is null.
				return lexicalState.Language;
			}
		}
		#endregion

		#region LexicalScope

		/// <summary>
		/// Gets the lexical scope, which is not used by this kind of token.
		/// </summary>
		/// <value>Always a null reference.</value>
		public ILexicalScope LexicalScope {
			get {
				// This token kind is identified by state alone, so there is never a scope.
				return null;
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
				return lexicalState;
			}
		}
		#endregion

		#region TokenID

		/// <summary>
		/// Gets the ID of the token.
		/// </summary>
		/// <value>The ID of the token.</value>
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
