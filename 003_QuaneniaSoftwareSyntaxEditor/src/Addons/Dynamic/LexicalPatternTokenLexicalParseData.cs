using System;

namespace QuaneniaSoftware.SyntaxEditor.Addons.Dynamic {

	/// <summary>
	/// Represents a token that interacts with the <see cref="DynamicLexicalParser"/> class.
	/// </summary>
	internal class LexicalPatternTokenLexicalParseData : ILexicalPatternTokenLexicalParseData {

		/// <summary>
		/// Every property except LexicalPattern goes through the pattern's group, so a pattern with
		/// no group makes them throw.
		/// </summary>
		private LexicalPattern lexicalPattern;

		/// <summary>
		/// Initializes a new instance of the <see cref="LexicalPatternTokenLexicalParseData"/> class.
		/// </summary>
		/// <param name="lexicalPattern">The <see cref="LexicalPattern"/> for this <see cref="LexicalPatternTokenLexicalParseData"/>.</param>
		internal LexicalPatternTokenLexicalParseData(LexicalPattern lexicalPattern) {
			this.lexicalPattern = lexicalPattern;
		}

		/// <summary>
		/// Returns a value indicating whether this instance is equal to the specified <see cref="Object"/>.
		/// </summary>
		/// <returns><see langword="true"/> if this instance is equal to <i>obj</i>; otherwise, <see langword="false"/>.</returns>
		public override Boolean Equals(Object obj) {
			if ((obj == null) || !(obj is LexicalPatternTokenLexicalParseData)) return false;
			LexicalPatternTokenLexicalParseData data = (LexicalPatternTokenLexicalParseData)obj;
			
			// Equality is by pattern reference, so tokens from one pattern share equal parse data
			// even after the pattern text changes.
			return (this.lexicalPattern == data.lexicalPattern);
		}

		/// <summary>
		/// Returns the hash code for this instance.
		/// </summary>
		/// <returns>The hash code.</returns>
		public override Int32 GetHashCode() {
			// Hash from the pattern agrees with the reference equality above; a null pattern
			// throws here.
			return this.lexicalPattern.GetHashCode();
		}

		/// <summary>
		/// Gets a value indicating whether the parsed token represents text in the language that is a user <see cref="IToken.IsComment">comment</see>.
		/// </summary>
		/// <value>A <see cref="Boolean"/> value indicating whether the parsed token represents text in the language that is a user <see cref="IToken.IsComment">comment</see>.</value>
		public Boolean IsComment {
			// Comment, whitespace, divider, ID, key and style are per group, so all patterns in
			// one group report the same values.
			get { return this.lexicalPattern.LexicalPatternGroup.IsComment; }
		}

		/// <summary>
		/// Gets the <see cref="SyntaxLanguage"/> in which this <see cref="ILexicalParseData"/> applies.
		/// </summary>
		/// <value>The <see cref="SyntaxLanguage"/> in which this <see cref="ILexicalParseData"/> applies.</value>
		public SyntaxLanguage Language { 
			// Needs both the group and the group's LexicalState to be set before it can reach the
			// language.
			get { return this.lexicalPattern.LexicalPatternGroup.LexicalState.Language; }
		}

		/// <summary>
		/// Gets the <see cref="ILexicalState"/> in which this <see cref="ILexicalParseData"/> applies.
		/// </summary>
		/// <value>The <see cref="ILexicalState"/> in which this <see cref="ILexicalParseData"/> applies.</value>
		public ILexicalState LexicalState { 
			get { return this.lexicalPattern.LexicalPatternGroup.LexicalState; }
		}

		/// <summary>
		/// Gets the <see cref="LexicalPattern"/> for this <see cref="LexicalPatternTokenLexicalParseData"/>.
		/// </summary>
		/// <value>The <see cref="LexicalPattern"/> for this <see cref="LexicalPatternTokenLexicalParseData"/>.</value>
		public LexicalPattern LexicalPattern {
			get { return this.lexicalPattern; }
		}

		/// <summary>
		/// Gets the <see cref="LexicalPatternGroup"/> for the <see cref="LexicalPattern"/>.
		/// </summary>
		/// <value>The <see cref="LexicalPatternGroup"/> for the <see cref="LexicalPattern"/>.</value>
		public LexicalPatternGroup LexicalPatternGroup {
			get { return this.lexicalPattern.LexicalPatternGroup; }
		}

		/// <summary>
		/// Gets the <see cref="ILexicalScope"/> in which this token applies.
		/// </summary>
		/// <value>The <see cref="ILexicalScope"/> in which this token applies.</value>
		public ILexicalScope LexicalScope {
			// The scope comes from the group, unlike state data, which always reports none.
			get { return this.lexicalPattern.LexicalPatternGroup.LexicalScope; }
		}

		/// <summary>
		/// Gets the <see cref="HighlightingStyle"/> defined for the <see cref="ILexicalState"/>.
		/// </summary>
		/// <value>The <see cref="HighlightingStyle"/> defined for the <see cref="ILexicalState"/>.</value>
		public HighlightingStyle HighlightingStyle { 
			// DynamicToken.CustomHighlightingStyle, when set, takes precedence over this group
			// style.
			get { return this.lexicalPattern.LexicalPatternGroup.HighlightingStyle; }
		}

		/// <summary>
		/// Gets a value indicating whether the parsed token represents text in the language that is a content divider.
		/// </summary>
		/// <value>A <see cref="Boolean"/> value indicating whether the parsed token represents text in the language that is a content divider.</value>
		public Boolean IsContentDivider {
			get { return this.lexicalPattern.LexicalPatternGroup.IsContentDivider; }
		}

		/// <summary>
		/// Gets a value indicating whether the parsed token represents whitespace text in the language.
		/// </summary>
		/// <value>A <see cref="Boolean"/> value indicating whether the parsed token represents whitespace text in the language.</value>
		public Boolean IsWhitespace {
			get { return this.lexicalPattern.LexicalPatternGroup.IsWhitespace; }
		}

		/// <summary>
		/// Gets the unique Integer ID applied to tokens identified by this <see cref="ILexicalParseData"/>.
		/// </summary>
		/// <value>The unique Integer ID applied to tokens identified by this <see cref="ILexicalParseData"/>.</value>
		public Int32 TokenID {
			// Tokens from different patterns of one group share this ID.
			get { return this.lexicalPattern.LexicalPatternGroup.TokenID; }
		}

		/// <summary>
		/// Gets the unique key to apply to tokens identified by this <see cref="ILexicalParseData"/>.
		/// </summary>
		/// <value>The unique key to apply to tokens identified by this <see cref="ILexicalParseData"/>.</value>
		public String TokenKey {
			get { return this.lexicalPattern.LexicalPatternGroup.TokenKey; }
		}

	}

}
