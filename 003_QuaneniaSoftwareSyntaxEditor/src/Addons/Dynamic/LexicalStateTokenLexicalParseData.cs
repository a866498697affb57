using System;

namespace QuaneniaSoftware.SyntaxEditor.Addons.Dynamic {

	/// <summary>
	/// Represents the class that holds lexical state information.
	/// </summary>
	internal class LexicalStateTokenLexicalParseData : ITokenLexicalParseData {

		/// <summary>
		/// All values come from the state's defaults; no pattern or group is involved.
		/// </summary>
		private ILexicalState lexicalState;

		#region Constructor
		
		/// <summary>
		/// Initializes a new instance of the <see cref="LexicalStateTokenLexicalParseData"/> class.
		/// </summary>
		/// <param name="lexicalState">The <see cref="ILexicalState"/> in which this <see cref="ILexicalParseData"/> applies.</param>
		internal LexicalStateTokenLexicalParseData(ILexicalState lexicalState) {
			this.lexicalState = lexicalState;
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Returns a value indicating whether this instance is equal to the specified <see cref="Object"/>.
		/// </summary>
		/// <returns><see langword="true"/> if this instance is equal to <i>obj</i>; otherwise, <see langword="false"/>.</returns>
		public override Boolean Equals(Object obj) {
			if ((obj == null) || !(obj is LexicalStateTokenLexicalParseData)) return false;
			LexicalStateTokenLexicalParseData data = (LexicalStateTokenLexicalParseData)obj;
			
			// The state is compared by reference, so data from two distinct state objects never
			// match.
			return (this.lexicalState == data.lexicalState);
		}

		/// <summary>
		/// Returns the hash code for this instance.
		/// </summary>
		/// <returns>The hash code.</returns>
		public override Int32 GetHashCode() {
			// A null state throws here, as it does in every state-based getter.
			return this.lexicalState.GetHashCode();
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// Gets the unique Integer ID applied to tokens identified by this <see cref="ILexicalParseData"/>.
		/// </summary>
		/// <value>The unique Integer ID applied to tokens identified by this <see cref="ILexicalParseData"/>.</value>
		public virtual Int32 TokenID {
			// Virtual so subclasses such as InvalidLexicalParseData can replace the state default.
			get { return this.lexicalState.DefaultTokenID; }
		}

		/// <summary>
		/// Gets the unique key to apply to tokens identified by this <see cref="ILexicalParseData"/>.
		/// </summary>
		/// <value>The unique key to apply to tokens identified by this <see cref="ILexicalParseData"/>.</value>
		public virtual String TokenKey {
			get { return this.lexicalState.DefaultTokenKey; }
		}

		/// <summary>
		/// Gets the <see cref="ILexicalState"/> in which this <see cref="ILexicalParseData"/> applies.
		/// </summary>
		/// <value>The <see cref="ILexicalState"/> in which this <see cref="ILexicalParseData"/> applies.</value>
		public virtual ILexicalState LexicalState { 
			get { return this.lexicalState; }
		}

		/// <summary>
		/// Gets the <see cref="SyntaxLanguage"/> in which this <see cref="ILexicalParseData"/> applies.
		/// </summary>
		/// <value>The <see cref="SyntaxLanguage"/> in which this <see cref="ILexicalParseData"/> applies.</value>
		public virtual SyntaxLanguage Language { 
			get { return this.lexicalState.Language; }
		}

		/// <summary>
		/// Gets the <see cref="ILexicalScope"/> in which this token applies.
		/// </summary>
		/// <value>The <see cref="ILexicalScope"/> in which this token applies.</value>
		public ILexicalScope LexicalScope {
			// State data never has a scope.
			get { return null; }
		}

		/// <summary>
		/// Gets the <see cref="HighlightingStyle"/> defined for the <see cref="ILexicalState"/>.
		/// </summary>
		/// <value>The <see cref="HighlightingStyle"/> defined for the <see cref="ILexicalState"/>.</value>
		public HighlightingStyle HighlightingStyle { 
			get { return this.lexicalState.DefaultHighlightingStyle; }
		}

		/// <summary>
		/// Gets a value indicating whether the parsed token represents text in the language that is a user <see cref="IToken.IsComment">comment</see>.
		/// </summary>
		public Boolean IsComment {
			// IsComment is not virtual, so every subclass reports false.
			get { return false; }
		}
		
		/// <summary>
		/// Gets a value indicating whether the parsed token represents text in the language that is a content divider.
		/// </summary>
		public virtual Boolean IsContentDivider {
			// Virtual, although the shown subclass keeps false.
			get { return false; }
		}

		/// <summary>
		/// Gets a value indicating whether the parsed token represents whitespace text in the language.
		/// </summary>
		public virtual Boolean IsWhitespace {
			get { return false; }
		}

		#endregion

	}

}
