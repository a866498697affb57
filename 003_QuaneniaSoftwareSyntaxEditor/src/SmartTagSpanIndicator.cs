using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using QuaneniaSoftware.Drawing;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a smart tag infrastructure indicator.
	/// </summary>
	public class SmartTagSpanIndicator : SpanIndicator {
		private Color borderColor;
		private SmartTag smartTag;

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the SmartTagSpanIndicator class.
    /// </summary>
    /// <param name="smartTag">The smart tag for the indicator.</param>
    public SmartTagSpanIndicator(SmartTag smartTag) : this(SmartTagSpanIndicator.DefaultName, smartTag, Color.Red) {}

		/// <summary>
		/// Initializes a new instance of the SmartTagSpanIndicator class.
		/// </summary>
    /// <param name="smartTag">The smart tag for the indicator.</param>
		/// <param name="borderColor">The border color for the indicator.</param>
		public SmartTagSpanIndicator(SmartTag smartTag, Color borderColor) : this(SmartTagSpanIndicator.DefaultName, smartTag, borderColor) {}

		/// <summary>
		/// Initializes a new instance of the SmartTagSpanIndicator class.
		/// </summary>
		/// <param name="name">The name for the instance of the indicator.</param>
    /// <param name="smartTag">The smart tag for the indicator.</param>
		/// <param name="borderColor">The border color for the indicator.</param>
		public SmartTagSpanIndicator(string name, SmartTag smartTag, Color borderColor) : base(name) {
      this.smartTag = smartTag;
			this.borderColor = borderColor;
		}

    #endregion

    /// <summary>
		/// Gets or sets the border color of the indicator.
		/// </summary>
		public Color BorderColor {
			get { return (this.borderColor); }
			set { this.borderColor = value; }
		}

    /// <summary>
    /// Gets the default name.
    /// </summary>
    public static string DefaultName {
      get { return "SmartTag"; }
    }
		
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
		protected internal override void DrawMarks(PaintEventArgs e, EditorView view, Rectangle bounds, int displayLineIndex, TextRange textRange) {
			// Draws only on the display line that holds the span's last character, so a multi-line
			// span gets one mark.
			if (textRange.Length > 0) {
				if (this.TextRange.EndOffset == textRange.EndOffset) {
					// EndOffset is exclusive, so the last character is at EndOffset - 1; the
					// length check above keeps that at or after the start.
					Rectangle endBounds = view.GetCharacterBounds(textRange.EndOffset - 1);
					Pen borderPen = new Pen(this.borderColor);
					// A 3-pixel-high box along the bottom of the last character, for example y 17
					// to 20 for a character whose bounds end at 20.
					DrawingHelper.DrawRectangle(e.Graphics, new Rectangle(endBounds.Left, endBounds.Bottom - 3, endBounds.Width, 3), borderPen);
					borderPen.Dispose();
				}
			}
		}

		/// <summary>
		/// Gets whether the indicator has a font change that should be applied.
		/// </summary>
		public override bool HasFontChange {
			get { return false; }
		}

    /// <summary>
    /// Gets the smart tag associated with the indicator.
    /// </summary>
    public SmartTag SmartTag {
      get { return this.smartTag; }
    }
  }
}
