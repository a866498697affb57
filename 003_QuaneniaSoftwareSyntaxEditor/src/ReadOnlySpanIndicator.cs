using System.Drawing;

namespace QuaneniaSoftware.SyntaxEditor {
  /// <summary>
  /// A styling indicator that changes the background color of text.
  /// </summary>
  public class ReadOnlySpanIndicator : SpanIndicator {
		/// <summary>
		/// Only the background is changed; the text and font stay as resolved.
		/// </summary>
		private Color backColor;

		/// <summary>
		/// Initializes a new instance of the ReadOnlySpanIndicator class.
		/// </summary>
		public ReadOnlySpanIndicator() : this(ReadOnlySpanIndicator.DefaultName, System.Drawing.SystemColors.Control) {}

		/// <summary>
		/// Initializes a new instance of the ReadOnlySpanIndicator class.
		/// </summary>
		/// <param name="name">The unique name for the instance of the indicator.  This name can be used to reference a specific indicator later without
		///   requiring a direct reference to the object instance.</param>
		/// <param name="backColor">The background color for the indicator.</param>
		public ReadOnlySpanIndicator(string name, Color backColor) : base(name) {
			this.backColor = backColor;
		}

		/// <summary>
		/// Applies the colors to the highlighting style resolver.
		/// </summary>
		/// <param name="resolver">A HighlightingStyleResolver instance used to resolve the text appearance.</param>
		protected internal override void ApplyHighlightingStyleColors(HighlightingStyleResolver resolver) {
			resolver.SetBackColor(this.backColor);
		}
		
		/// <summary>
		/// Gets the default name.
		/// </summary>
		public static string DefaultName {
			get { return "Read-only"; }
		}

		/// <summary>
		/// Gets whether the indicator has a font change that should be applied.
		/// </summary>
		public override bool HasFontChange {
			get { return false; }
		}
	}
}
