namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Provides a base class for non-mergable tokens.
	/// </summary>
	/// <remarks>Non-mergable tokens may not be merged with adjacent tokens of the same type.  This is typically reserved for tokens that the lexical state handles like context prefixes, method names, numbers, strings, or other types of composite tokens.  To identify a non-mergable, create a new class that inherits from this one.</remarks>
	public abstract class NonMergableTokenBase : TokenBase {
		
		// Storage members
		private int length;

		/// <summary>
		/// Initializes a new instance of the <see cref="NonMergableTokenBase"/> class.
		/// </summary>
		/// <param name="startOffset">The start offset of the token.</param>
		/// <param name="length">The length of the token.</param>
		public NonMergableTokenBase(int startOffset, int length) : base(startOffset) {
			// Only the length is stored. Every other member returns a fixed default, so these
			// tokens carry no parent, scope, state or style.
			this.length = length;
		}
		
		/// <summary>
		/// Gets or sets a value indicating whether the token divides the contents of its parent.
		/// </summary>
		/// <value>One of the <see cref="TokenContentDividerType"/> enumeration values.</value>
		/// <remarks>Currently the list of values does not include <see cref="TokenContentDividerType.LexicalPatternGroup"/>.</remarks>
		public override TokenContentDividerType ContentDividerType {
			get {
				// Always None, and the setter discards the value, so assigning a divider type has
				// no effect.
				return TokenContentDividerType.None;
			}
			set {
			}
		}
		
		/// <summary>
		/// Gets a value indicating whether the token divides the contents of its parent.
		/// </summary>
		/// <value>One of the <see cref="TokenContentDividerType"/> enumeration values.</value>
		/// <remarks>Currently the list of values does not include <see cref="TokenContentDividerType.LexicalPatternGroup"/>.</remarks>
		public override TokenContentDividerType ContentDividerTypeResolved {
			get {
				return TokenContentDividerType.None;
			}
		}
		
		/// <summary>
		/// Gets a value indicating the <see cref="ILexicalState"/> in which the token was declared.
		/// </summary>
		public override ILexicalState DeclaringLexicalState {
			get {
				// DeclaringLexicalState, HighlightingStyle, LexicalScope and LexicalState all
				// return null, so callers must handle null for these tokens.
				return null;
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
			// Always false, and SetFlag does nothing, so flags can never be recorded on these
			// tokens.
			return false;
		}

		/// <summary>
		/// Gets the highlighting style the token should use.
		/// </summary>
		/// <value>The highlighting style the token should use.</value>
		public override HighlightingStyle HighlightingStyle {
			get {
				return null;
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
		/// Gets the <see cref="ILexicalScope"/> in which this language element resides, or <c>null</c> (<c>Nothing</c> in Visual Basic) if the element is not contained within a language scope.
		/// </summary>
		public override ILexicalScope LexicalScope {
			get {
				return null;
			}
		}
		
		/// <summary>
		/// Gets a value indicating the <see cref="ILexicalState"/> the token transitions into.
		/// </summary>
		public override ILexicalState LexicalState {
			get {
				return null;
			}
		}

		/// <summary>
		/// Gets the nesting depth of the lexical element, describing how deeply nested the element is within the syntax tree that the document represents.
		/// </summary>
		public override int NestingDepth {
			get {
				// With no parent token, these tokens always sit at the top level.
				return 0;
			}
		}

		/// <summary>
		/// Gets the parent token.
		/// </summary>
		public override IToken ParentToken {
			get {
				return null;
			}
		}
		
		/// <summary>
		/// Sets the specified flag to the specified value.
		/// </summary>
		/// <param name="flag">One of the <see cref="LexicalParseFlags"/> enumeration values.</param>
		/// <param name="setBit"><c>True</c> to set the flag; <c>false</c> to unset it.</param>
		public override void SetFlag(LexicalParseFlags flag, bool setBit) {
		}

	}
}
