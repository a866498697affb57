using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor {
  /// <summary>
  /// Represents a temporary indicator applied to a range of text.
  /// </summary>
  public class DisappearingSpanIndicator : SpanIndicator {
    /// <summary>
    /// Colours are only read when the resolver asks for them, so changing them through the
    /// properties takes effect on the next repaint.
    /// </summary>
    private Color backColor;
    private Color foreColor;
    private int milliseconds;

    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread that created it, so the indicator should
    /// be constructed on that thread.
    /// </summary>
    private Timer timer;

    /// <summary>
    /// Initializes a new instance of the DisappearingSpanIndicator class.
    /// </summary>
    /// <param name="milliseconds">The number of milliseconds before the indicator disappears.</param>
    public DisappearingSpanIndicator(int milliseconds) : this(DisappearingSpanIndicator.DefaultName, Color.Black, Color.Empty, milliseconds) {}

    /// <summary>
    /// Initializes a new instance of the DisappearingSpanIndicator class.
    /// </summary>
    /// <param name="name">The unique name for the instance of the indicator.</param>
    /// <param name="foreColor">The color to apply as the foreground of the line.</param>
    /// <param name="backColor">The color to apply as the background of the line.</param>
    /// <param name="milliseconds">The number of milliseconds before the indicator disappears.</param>
    public DisappearingSpanIndicator(string name, Color foreColor, Color backColor, int milliseconds) : base(name) {
      this.foreColor = foreColor;
      this.backColor = backColor;
      this.milliseconds = milliseconds;

      // Bind the timer
      this.CreateTimer();
      // The countdown starts at construction, not when the indicator is added to a layer; if it
      // fires before binding, the tick finds no layer and does nothing.
      timer.Enabled = true;
    }

    /// <summary>
    /// Called when the timer elapses to remove this indicator.
    /// </summary>
    /// <param name="sender">The object that sent the event.</param>
    /// <param name="e">An EventArgs that contains the event data.</param>
    private void timer_Tick(object sender, EventArgs e) {
			SpanIndicatorLayer layer = base.Layer;
      // Disabled first so the tick fires at most once, even if removal below throws.
      this.timer.Enabled = false;

      // An indicator that was never bound, or whose layer is detached from a document, is left
      // alone.
      if ((layer != null) && (layer.Document != null) && (layer.Document.SpanIndicatorLayers != null)) {
				// Locking the layer collection keeps the remove and the empty-layer check atomic
				// against other code using the same lock.
				lock (layer.Document.SpanIndicatorLayers.SyncRoot) {
					layer.Remove(this);

					// Remove the layer if it's now empty
					if (layer.Count == 0) layer.Document.SpanIndicatorLayers.Remove(layer);
				}
			}
    }

    /// <summary>
    /// Creates the timer.
    /// </summary>
    private void CreateTimer() {
      this.timer = new Timer();
      this.timer.Enabled = false;
      this.timer.Interval = this.milliseconds;
      this.timer.Tick += new EventHandler(this.timer_Tick);
    }

    /// <summary>
    /// Applies the colors to the highlighting style resolver.
    /// </summary>
    /// <param name="resolver">A HighlightingStyleResolver instance used to resolve the text appearance.</param>
    protected internal override void ApplyHighlightingStyleColors(HighlightingStyleResolver resolver) {
      resolver.SetBackColor(this.backColor);
      resolver.SetForeColor(this.foreColor);
    }

		/// <summary>
		/// Applies the changes to the font to the highlighting style resolver.
		/// </summary>
		/// <param name="resolver">A HighlightingStyleResolver instance used to resolve the text appearance.</param>
		protected internal override void ApplyHighlightingStyleFont(HighlightingStyleResolver resolver) {
			// Bold is always applied, which is why HasFontChange returns true.
			resolver.SetBold(true);
		}

		/// <summary>
    /// Gets or sets the background color of the indicator.
    /// </summary>
    public Color BackColor {
      get { return this.backColor; }
      set { this.backColor = value; }
    }

		/// <summary>
		/// Gets the default name.
		/// </summary>
		public static string DefaultName {
			get { return "Disappearing"; }
		}

		/// <summary>
    /// Gets or sets the foreground color of the indicator.
    /// </summary>
    public Color ForeColor {
      get { return this.foreColor; }
      set { this.foreColor = value; }
    }

		/// <summary>
		/// Gets whether the indicator has a font change that should be applied.
		/// </summary>
		public override bool HasFontChange {
			get { return true; }
		}
	}
}
