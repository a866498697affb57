using System;
using System.Drawing;
using System.Text;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents the base class for span indicators.  Span indicators come in two types: marks and combiners.
	/// </summary>
	public abstract class SpanIndicator : Indicator, ITextRange {
		/// <summary>
		/// Non-null exactly while bound; IsBound and DisplayPriority depend on it.
		/// </summary>
		private SpanIndicatorLayer layer;
		private TextRange textRange;

		/// <summary>
		/// Initializes a new instance of the SpanIndicator class.
		/// </summary>
		/// <param name="name">The unique name for the instance of the indicator.  This name can be used to reference a specific indicator later without
		///   requiring a direct reference to the object instance.</param>
		public SpanIndicator(string name) : base(name) {
			// A new indicator starts with the deleted range until a range is assigned through
			// ITextRange.
			this.textRange = TextRange.Deleted;
		}

    TextRange ITextRange.TextRange {
      get { return this.textRange; }
      set {
		  	// Normalized before storing, so stored ranges keep their start no greater than their
		  	// end.
		  	value.Normalize();
		  	this.textRange = value;
      }
		}

    /// <summary>
    /// Only the layer should call this, keeping the link and the layer's contents consistent.
    /// </summary>
    internal void SetLayer(SpanIndicatorLayer value) {
      this.layer = value;
    }

    /// <summary>
    /// Gets whether the indicator allows zero-length ranges.
    /// </summary>
    protected internal virtual bool AllowZeroLength {
      // Zero-length ranges are kept only for indicators that grow when text is inserted at their
      // edges.
      get { return (this.ExpandOnBoundaries); }
    }

    /// <summary>
    /// Applies the adornments to the highlighting style resolver.
    /// </summary>
    /// <param name="resolver">A HighlightingStyleResolver instance used to resolve the text appearance.</param>
    protected internal virtual void ApplyHighlightingStyleAdornments(HighlightingStyleResolver resolver) {}

    /// <summary>
    /// Applies the colors to the highlighting style resolver.
    /// </summary>
    /// <param name="resolver">A HighlightingStyleResolver instance used to resolve the text appearance.</param>
    protected internal virtual void ApplyHighlightingStyleColors(HighlightingStyleResolver resolver) {}

    /// <summary>
    /// Applies the changes to the font to the highlighting style resolver.
    /// </summary>
    /// <param name="resolver">A HighlightingStyleResolver instance used to resolve the text appearance.</param>
    protected internal virtual void ApplyHighlightingStyleFont(HighlightingStyleResolver resolver) {}

    /// <summary>
		/// Gets the display priority of the indicator.
		/// </summary>
		public override int DisplayPriority {
			get {
				// Unbound indicators report 0 instead of throwing because sorting and painting may
				// read this.
				if (this.layer != null) return this.layer.DisplayPriority;
				return 0;	// Should not throw an exception since this property is used internally
			}
		}

		/// <summary>
		/// Draws an indicator's glyph within a specified bounding rectangle using the specified graphics context.
		/// </summary>
		/// <param name="e">A PaintEventArgs instance.</param>
		/// <param name="bounds">The bounding rectangle in which to draw the glyph.</param>
		public override void DrawGlyph(System.Windows.Forms.PaintEventArgs e, Rectangle bounds) {}
		
		/// <summary>
		/// Draws the indicator's marks using the specified graphics context.
		/// </summary>
		/// <param name="e">A PaintEventArgs instance.</param>
		/// <param name="view">The associated EditorView instance.</param>
		/// <param name="bounds">The bounding rectangle containing all of the indicator's marks.</param>
		/// <param name="displayLineIndex">The view line index that contains the range information.</param>
		/// <param name="textRange">A TextRange representing the adjusted range containing the mark to paint.  <b>TextRange.StartOffset</b> will be the first
		///   offset for marks painted within the <paramref name="displayLineIndex"/> and <b>TextRange.EndOffset</b> will be the last offset to paint.  The
		///   <b>SpanIndicator.TextRange</b> property contains the entire range for a smart tag, potentially spanning several lines.</param>
		protected internal virtual void DrawMarks(System.Windows.Forms.PaintEventArgs e, EditorView view, Rectangle bounds, int displayLineIndex, TextRange textRange) {}

    /// <summary>
    /// Gets whether the indicator expands when inserting text on the boundaries.
    /// </summary>
    protected internal virtual bool ExpandOnBoundaries {
      // By default text inserted at either edge is not taken into the range.
      get { return(false); }
    }

    /// <summary>
    /// Gets whether the indicator has a glyph that can be painted.
    /// </summary>
    public override bool HasGlyph {
      get { return false; }
    }

		/// <summary>
		/// Gets whether the indicator is currently bound.
		/// </summary>
		public override bool IsBound {
			get { return(this.layer != null); }
		}

    /// <summary>
    /// Gets the layer in which the indicator is contained.
    /// </summary>
    public SpanIndicatorLayer Layer {
      get { return this.layer; }
		}

		/// <summary>
		/// Gets the range of text associated with the indicator.
		/// </summary>
		public TextRange TextRange {
      get { return this.textRange; }
    }

		/// <summary>
    /// Returns a <see cref="string"/> that represents the current object.
    /// </summary>
    /// <returns>A <see cref="string"/> that represents the current object.</returns>
		public override string ToString() {
      StringBuilder			result = new StringBuilder();
 
      result.Append("SpanIndicator{");
      result.AppendFormat("Name='{0}', StartOffset={1}, EndOffset={2}", this.Name, this.textRange.StartOffset, this.textRange.EndOffset);
      result.Append("}");

      return(result.ToString());
		}

  }
}
