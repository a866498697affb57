namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a styling indicator applied to a range of text in the document using a highlighting style.
	/// </summary>
	public class HighlightingStyleSpanIndicator : SpanIndicator {
		/// <summary>
		/// The style is held by reference and read at each paint, so changes to it or to the
		/// property appear on the next repaint; it must not be null when painting.
		/// </summary>
		private HighlightingStyle highlightingStyle;

		/// <summary>
		/// Initializes a new instance of the HighlightingStyleSpanIndicator class.
		/// </summary>
		/// <param name="name">The name for the instance of the indicator.</param>
		/// <param name="highlightingStyle">The highlighting style to apply to the indicator.</param>
		public HighlightingStyleSpanIndicator(string name, HighlightingStyle highlightingStyle) : base(name) {
			this.highlightingStyle = highlightingStyle;
		}
		
		/// <summary>
		/// Applies the adornments to the highlighting style resolver.
		/// </summary>
		/// <param name="resolver">A HighlightingStyleResolver instance used to resolve the text appearance.</param>
		protected internal override void ApplyHighlightingStyleAdornments(HighlightingStyleResolver resolver) {
			// Adornments and font changes are only forwarded when the style declares them, leaving
			// the resolver's current values otherwise.
			if (this.highlightingStyle.HasAdornments) resolver.ApplyHighlightingStyleAdornments(this.highlightingStyle);
		}

		/// <summary>
		/// Applies the colors to the highlighting style resolver.
		/// </summary>
		/// <param name="resolver">A HighlightingStyleResolver instance used to resolve the text appearance.</param>
		protected internal override void ApplyHighlightingStyleColors(HighlightingStyleResolver resolver) {
			resolver.ApplyHighlightingStyleColors(this.highlightingStyle);
		}

		/// <summary>
		/// Applies the changes to the font to the highlighting style resolver.
		/// </summary>
		/// <param name="resolver">A HighlightingStyleResolver instance used to resolve the text appearance.</param>
		protected internal override void ApplyHighlightingStyleFont(HighlightingStyleResolver resolver) {
			if (this.highlightingStyle.HasFontChange) resolver.ApplyHighlightingStyleFont(this.highlightingStyle);
		}
		
		/// <summary>
		/// Gets whether the indicator has a font change that should be applied.
		/// </summary>
		public override bool HasFontChange {
			// Delegates so the renderer only requests font work when the style has some.
			get { return (this.highlightingStyle.HasFontChange); }
		}
		
		/// <summary>
		/// Gets or sets the highlighting style.
		/// </summary>
		public HighlightingStyle HighlightingStyle {
			get { return (this.highlightingStyle); }
			set { this.highlightingStyle = value; }
		}
	}
}
