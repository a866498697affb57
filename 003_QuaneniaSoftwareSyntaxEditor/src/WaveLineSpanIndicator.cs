using System;
using System.Drawing;


namespace QuaneniaSoftware.SyntaxEditor {
    /// <summary>
    /// Represents a <see cref="SpanIndicator"/> that can display a wave-line underneath the text it
    /// indicates.
    /// </summary>
    public class WaveLineSpanIndicator : SpanIndicator {

        private Color underlineColor;

        /// <summary>
        /// Initializes a new instance of the WaveLineSpanIndicator class.
        /// </summary>
        /// <param name="underlineColor">A <see cref="Color"/> instance.</param>
        public WaveLineSpanIndicator(Color underlineColor) : this("Wave line", underlineColor) {}

        /// <summary>
        /// Initializes a new instance of the WaveLineSpanIndicator class.
        /// </summary>
        /// <param name="name">A name to assign to the span indicator.</param>
        /// <param name="underlineColor">A <see cref="Color"/> instance.</param>
        public WaveLineSpanIndicator(string name, Color underlineColor) : base(name) {
            // The colour is stored and read later each time adornments are applied, so changing
            // UnderlineColor affects the next style resolution.
            this.underlineColor = underlineColor;
        }

        /// <summary>
        /// Applies style elements to the specified highlighting style.
        /// </summary>
        /// <param name="resolver">A <see cref="HighlightingStyleResolver"/> instance.</param>
        protected internal override void ApplyHighlightingStyleAdornments(HighlightingStyleResolver resolver) {
            // This adds only a single-weight wave underline and leaves the font alone, which is
            // why HasFontChange is false.
            resolver.ApplyUnderline(underlineColor, HighlightingStyleLineStyle.Wave, HighlightingStyleLineWeight.Single);
        }

        /// <summary>
        /// Gets whether the indicator causes any font changes.
        /// </summary>
        public override bool HasFontChange {
            // Returning false here means these indicators never raise a layer's font-change count.
            get { return false; }
        }

        /// <summary>
        /// Gets or sets the color of the wave-line.
        /// </summary>
        /// <value>A <see cref="Color"/> instance.</value>
        public Color UnderlineColor {
            get { return underlineColor; }
            set { underlineColor = value; }
        }

    }
}
