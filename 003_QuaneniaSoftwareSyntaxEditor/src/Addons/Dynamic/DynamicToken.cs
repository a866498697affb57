using System;

namespace QuaneniaSoftware.SyntaxEditor.Addons.Dynamic {

	/// <summary>
	/// Represents a token in an <see cref="IDocument"/> when the <see cref="DynamicLexicalParser"/> class is used.
	/// </summary>
	public class DynamicToken : MergableToken {

		/// <summary>
		/// When null, HighlightingStyle falls back to the style of the shared parse data; setting
		/// it changes only this token.
		/// </summary>
		private HighlightingStyle customHighlightingStyle;

		private object semanticParseData;

		/// <summary>
		/// InvalidTokenID is the TokenID that InvalidLexicalParseData reports; DocumentEndTokenID
		/// is -1, outside that value.
		/// </summary>
		public const Int32 DocumentEndTokenID = -1;
		public const Int32 InvalidTokenID     = 0;

		/// <summary>
		/// Initializes a new instance of the <see cref="DynamicToken"/> class.
		/// </summary>
		/// <param name="startOffset">The logical offset in characters where the token starts.</param>
		/// <param name="length">The length of the token in characters.</param>
		/// <param name="lexicalParseFlags">A bitwise combination of the <see cref="LexicalParseFlags"/> enumeration values.</param>
		/// <param name="parentToken">An <see cref="IToken"/> that is this token's parent, if any.</param>
		/// <param name="lexicalParseData">The <see cref="ITokenLexicalParseData"/> implementation that identifies the original lexical parse for this token.</param>
		internal DynamicToken(Int32 startOffset, Int32 length, LexicalParseFlags lexicalParseFlags, IToken parentToken, ITokenLexicalParseData lexicalParseData) : base(startOffset, length, lexicalParseFlags, parentToken, lexicalParseData) {}
		
		/// <summary>
		/// Gets or sets the <see cref="HighlightingStyle"/> to apply to this <see cref="DynamicToken"/>.
		/// </summary>
		/// <value>The <see cref="HighlightingStyle"/> to apply to this <see cref="DynamicToken"/>.</value>
		public HighlightingStyle CustomHighlightingStyle {
			get { return this.customHighlightingStyle; }
			set { this.customHighlightingStyle = value; }
		}

		/// <summary>
		/// Gets the <see cref="HighlightingStyle"/> to apply to this <see cref="IToken"/>.
		/// </summary>
		/// <value>The <see cref="HighlightingStyle"/> to apply to this <see cref="IToken"/>.</value>
		public override HighlightingStyle HighlightingStyle {
			get {
				// Custom style wins; otherwise the style comes from the parse data, which for
				// pattern tokens is the group's style.
				if (this.customHighlightingStyle == null) return this.LexicalParseData.HighlightingStyle;
				else return this.customHighlightingStyle;
			}
		}

		/// <summary>
		/// Gets a value indicating whether this token represents the end of the <see cref="IDocument"/>.
		/// </summary>
		/// <value>A <see cref="Boolean"/> value indicating whether this token represents the end of the <see cref="IDocument"/>.</value>
		public override Boolean IsDocumentEnd { 
			// Document end is detected by the type of the parse data, not by comparing the token
			// ID.
			get { return (this.LexicalParseData is DocumentEndLexicalParseData); }
		}

		/// <summary>
		/// Gets the <see cref="LexicalPattern"/> that identifies this token.
		/// </summary>
		/// <value>The <see cref="LexicalPattern"/> that identifies this token.</value>
		public LexicalPattern LexicalPattern {
			get {
				// Tokens backed by state data, including invalid data, carry no pattern, so these
				// getters return null for them.
				var data = this.LexicalParseData as LexicalPatternTokenLexicalParseData;
				if (data != null) return data.LexicalPattern;
				return null;
			}
		}
		/// <summary>
		/// Gets the <see cref="LexicalPatternGroup"/> that identifies this token.
		/// </summary>
		/// <value>The <see cref="LexicalPatternGroup"/> that identifies this token.</value>
		public LexicalPatternGroup LexicalPatternGroup {
			get {
				var data = this.LexicalParseData as LexicalPatternTokenLexicalParseData;
				if (data != null) return data.LexicalPatternGroup;
				return null;
			}
		}

		/// <summary>
		/// Gets or sets a semantic information.
		/// </summary>
		/// <value>The semantic information.</value>
		/// <remarks>
		/// This is set externally by a response to requests from the <see cref="DynamicLexicalParser"/> and is not used internally.
		/// </remarks>
		public Object SemanticParseData {
			get { return this.semanticParseData; }
			set { this.semanticParseData = value; }
		}

		/// <summary>
		/// Returns the text to use for case correction.
		/// </summary>
		/// <value>The text to use for case correction.</value>
		public override String AutoCaseCorrectText {
			get {
				var data = this.LexicalParseData as LexicalPatternTokenLexicalParseData;
				// The pattern string is returned as written, so case correction follows the casing
				// stored in the pattern.
				if (data != null) return data.LexicalPattern.Pattern;
				return null;
			}
		}

		/// <summary>
		/// Returns a copy of the current token at the new location in the document.
		/// </summary>
		/// <param name="startOffset">The new starting offset for the clone.</param>
		/// <param name="length">The desired length of the clone.</param>
		public override IToken Clone(Int32 startOffset, Int32 length) {
			// Only offset, length, flags, parent and parse data carry over;
			// CustomHighlightingStyle and SemanticParseData start null on the clone.
			return new DynamicToken(startOffset, length, this.LexicalParseFlags, this.ParentToken, this.LexicalParseData);
		}
		
	}

}
