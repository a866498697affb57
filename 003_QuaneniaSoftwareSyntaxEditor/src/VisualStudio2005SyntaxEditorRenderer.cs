using QuaneniaSoftware.Drawing;
using QuaneniaSoftware.WinUICore;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace QuaneniaSoftware.SyntaxEditor
{
    /// <summary>
    /// Describes a Visual Studio 2005-style renderer for a <see cref="SyntaxEditor"/>.
    /// </summary>
    public class VisualStudio2005SyntaxEditorRenderer : SyntaxEditorRenderer
    {

        private QuaneniaSoftware.Drawing.Border border;
        private QuaneniaSoftware.Drawing.BackgroundFill indicatorMarginBackgroundFill;
        private System.Drawing.Color indicatorMarginBorderColor;
        private System.Drawing.Drawing2D.DashStyle indicatorMarginBorderDashStyle;
        private QuaneniaSoftware.Drawing.BackgroundFill lineNumberMarginBackgroundFill;
        private System.Drawing.Color lineNumberMarginBorderColor;
        private System.Drawing.Drawing2D.DashStyle lineNumberMarginBorderDashStyle;
        private QuaneniaSoftware.Drawing.BackgroundFill lineNumberMarginDisabledBackgroundFill;
        private System.Drawing.Color lineNumberMarginForeColor;
        private System.Drawing.StringAlignment lineNumberMarginTextAlignment;
        private QuaneniaSoftware.Drawing.BackgroundFill scrollBarBlockBackgroundFill;
        private QuaneniaSoftware.Drawing.BackgroundFill selectionMarginBackgroundFill;
        private System.Drawing.Color selectionMarginBorderColor;
        private System.Drawing.Drawing2D.DashStyle selectionMarginBorderDashStyle;
        private QuaneniaSoftware.Drawing.BackgroundFill selectionMarginDisabledBackgroundFill;
        private QuaneniaSoftware.Drawing.BackgroundFill splitterBackgroundFill;
        private QuaneniaSoftware.Drawing.BackgroundFill textAreaBackgroundFill;
        private QuaneniaSoftware.Drawing.BackgroundFill textAreaDisabledBackgroundFill;
        private QuaneniaSoftware.Drawing.BackgroundFill userMarginBackgroundFill;
        private System.Drawing.Color userMarginBorderColor;
        private System.Drawing.Drawing2D.DashStyle userMarginBorderDashStyle;
        private QuaneniaSoftware.Drawing.BackgroundFill userMarginDisabledBackgroundFill;
        private System.Drawing.Color userMarginForeColor;
        private System.Drawing.StringAlignment userMarginTextAlignment;
        private QuaneniaSoftware.Drawing.BackgroundFill wordWrapMarginBackgroundFill;
        private System.Drawing.Color wordWrapMarginBorderColor;
        private System.Drawing.Drawing2D.DashStyle wordWrapMarginBorderDashStyle;

        /// <summary>
        /// Initializes a new instance of the <see cref="VisualStudio2005SyntaxEditorRenderer"/> class.
        /// </summary>
        public VisualStudio2005SyntaxEditorRenderer()
        { }

        /// <summary>
        /// Gets the <see cref="Border"/> for the views in the document.
        /// </summary>
        /// <value>The <see cref="Border"/> for the borders of the views in the document.  The default is a solid <see cref="SystemColors.ControlDark"/> border.</value>
        /// <exception cref="ArgumentNullException">The property is being set to <see langword="null"/>.</exception>
        [Category("Appearance"), Description("The Border for the views in the document.")]
        public QuaneniaSoftware.Drawing.Border Border
        {
            get
            {
                return this.border;
            }
            set
            {
                // Drawing code uses this border without checking it, so null is rejected.
                if (value == null) 
                    throw new ArgumentNullException();
                // Setting the same instance again does nothing, which keeps it from subscribing
                // twice and raising a change event for nothing.
                if (this.border == value) 
                    return;
                // The old border is unhooked from change notification before it is replaced, so
                // later edits to it no longer reach this renderer.
                if (this.border != null) 
                    this.border.PropertyChanged -= new EventHandler(this.NotifyPropertyChanged);

                this.border = value;

                // Edits made to the border object are forwarded as property changes of this
                // renderer.
                if (this.border != null) 
                    this.border.PropertyChanged += new EventHandler(this.NotifyPropertyChanged);

                OnPropertyChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resets the value of the <see cref="Border"/> property to its default value.
        /// </summary>
        public virtual void ResetBorder()
        {
            this.Border = new SimpleBorder(SimpleBorderStyle.Solid, SystemColors.ControlDark);
        }

        /// <summary>
        /// Determines whether the <see cref="Border"/> property should be persisted.
        /// </summary>
        public virtual bool ShouldSerializeBorder()
        {
            // The default is compared by value, so a new border that matches the default is not
            // persisted.
            return ((this.Border == null) || (!this.Border.Equals(new SimpleBorder(SimpleBorderStyle.Solid, SystemColors.ControlDark))));
        }

        /// <summary>
        /// Disposes of unmanaged and optionally managed resources.
        /// </summary>
        /// <param name="disposing"><see langword="true"/> to dispose of managed resources; otherwise <see langword="false"/>.</param>
        protected override void Dispose(bool disposing)
        {
            // The base class is disposed first. Then every child fill is unhooked, so the renderer
            // no longer receives their change events.
            base.Dispose(disposing);

            // Only dispose of managed resources
            if (disposing)
            {
                if (this.border != null) 
                {
                    this.border.PropertyChanged -= new EventHandler(this.NotifyPropertyChanged);
                    this.border = null;
                }

                if (this.indicatorMarginBackgroundFill != null) 
                {
                    this.indicatorMarginBackgroundFill.PropertyChanged -= new EventHandler(this.NotifyPropertyChanged);
                    this.indicatorMarginBackgroundFill = null;
                }

                if (this.scrollBarBlockBackgroundFill != null) 
                {
                    this.scrollBarBlockBackgroundFill.PropertyChanged -= new EventHandler(this.NotifyPropertyChanged);
                    this.scrollBarBlockBackgroundFill = null;
                }

                if (this.selectionMarginBackgroundFill != null) 
                {
                    this.selectionMarginBackgroundFill.PropertyChanged -= new EventHandler(this.NotifyPropertyChanged);
                    this.selectionMarginBackgroundFill = null;
                }

                if (this.lineNumberMarginBackgroundFill != null) 
                {
                    this.lineNumberMarginBackgroundFill.PropertyChanged -= new EventHandler(this.NotifyPropertyChanged);
                    this.lineNumberMarginBackgroundFill = null;
                }

                if (this.lineNumberMarginDisabledBackgroundFill != null) 
                {
                    this.lineNumberMarginDisabledBackgroundFill.PropertyChanged -= new EventHandler(this.NotifyPropertyChanged);
                    this.lineNumberMarginDisabledBackgroundFill = null;
                }

                if (this.selectionMarginDisabledBackgroundFill != null) 
                {
                    this.selectionMarginDisabledBackgroundFill.PropertyChanged -= new EventHandler(this.NotifyPropertyChanged);
                    this.selectionMarginDisabledBackgroundFill = null;
                }

                if (this.splitterBackgroundFill != null) 
                {
                    this.splitterBackgroundFill.PropertyChanged -= new EventHandler(this.NotifyPropertyChanged);
                    this.splitterBackgroundFill = null;
                }

                if (this.textAreaBackgroundFill != null) 
                {
                    this.textAreaBackgroundFill.PropertyChanged -= new EventHandler(this.NotifyPropertyChanged);
                    this.textAreaBackgroundFill = null;
                }

                if (this.textAreaDisabledBackgroundFill != null) 
                {
                    this.textAreaDisabledBackgroundFill.PropertyChanged -= new EventHandler(this.NotifyPropertyChanged);
                    this.textAreaDisabledBackgroundFill = null;
                }

                if (this.userMarginBackgroundFill != null) 
                {
                    this.userMarginBackgroundFill.PropertyChanged -= new EventHandler(this.NotifyPropertyChanged);
                    this.userMarginBackgroundFill = null;
                }

                if (this.userMarginDisabledBackgroundFill != null) 
                {
                    this.userMarginDisabledBackgroundFill.PropertyChanged -= new EventHandler(this.NotifyPropertyChanged);
                    this.userMarginDisabledBackgroundFill = null;
                }

                if (this.wordWrapMarginBackgroundFill != null) 
                {
                    this.wordWrapMarginBackgroundFill.PropertyChanged -= new EventHandler(this.NotifyPropertyChanged);
                    this.wordWrapMarginBackgroundFill = null;
                }
            }
        }

        /// <summary>
        /// Draws the border of an <see cref="EditorView"/>.
        /// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The boundaries of where the editor view border is to be drawn.</param>
        /// <param name="view">The <see cref="EditorView"/> being drawn.</param>
        /// <remarks>
        /// The editor view border is drawn as a complete rectangular area between the inner edges of the control border, scroll bars, and other views in the split view.<br/>
        /// For example, bar button controls extend into the area that this method draws.
        /// </remarks>
        public override void DrawEditorViewBorder(PaintEventArgs e, Rectangle bounds, EditorView view)
        {
            this.border.Draw(e.Graphics, bounds);
        }

        /// <summary>
        /// Draws a rectangle with a pushed, checked, or hot appearance similar to that of a <see cref="EditorViewButtonLink"/>.
        /// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The boundaries of the background area.</param>
        /// <param name="link">The <see cref="EditorViewButtonLink"/> for which to generate a background.</param>
        public override void DrawEditorViewButtonLinkBackground(PaintEventArgs e, Rectangle bounds, EditorViewButtonLink link)
        {
			UIElementDrawState drawState = link.GetDrawState();

            bool enabled = ((drawState & UIElementDrawState.Disabled) != UIElementDrawState.Disabled);
            bool hot = ((drawState & UIElementDrawState.Hot) == UIElementDrawState.Hot);
            bool pressed = ((drawState & UIElementDrawState.Pressed) == UIElementDrawState.Pressed);
            bool selected = ((drawState & UIElementDrawState.Selected) == UIElementDrawState.Selected);

            // If any two of hot, pressed and selected are set together, the button gets the
            // pressed look. Example: a checked button under the mouse counts as hot and selected,
            // so it draws pressed. A disabled button never gets the hot or pressed look, but it
            // can still show checked.
            if ((enabled) && ((hot && pressed) || (hot && selected) || (pressed && selected)))
            {
                SolidColorBackgroundFill.Draw(e.Graphics, bounds, WindowsColorScheme.WindowsDefault.BarButtonPressedBack);
                SimpleBorder.Draw(e.Graphics, bounds, SimpleBorderStyle.Solid, WindowsColorScheme.WindowsDefault.BarButtonPressedBorder);
            }
            else if (enabled && (hot || pressed))
            {
                SolidColorBackgroundFill.Draw(e.Graphics, bounds, WindowsColorScheme.WindowsDefault.BarButtonHotBack);
                SimpleBorder.Draw(e.Graphics, bounds, SimpleBorderStyle.Solid, WindowsColorScheme.WindowsDefault.BarButtonHotBorder);
            }
            else if (selected)
            {
                SolidColorBackgroundFill.Draw(e.Graphics, bounds, WindowsColorScheme.WindowsDefault.BarButtonCheckedBack);
                SimpleBorder.Draw(e.Graphics, bounds, SimpleBorderStyle.Solid, WindowsColorScheme.WindowsDefault.BarButtonCheckedBorder);
            }
            else
                SolidColorBackgroundFill.Draw(e.Graphics, bounds, SystemColors.Control);
        }

		/// <summary>
		/// Draws the split button on a split view.
		/// </summary>
		/// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
		/// <param name="bounds">The boundaries of the split button.</param>
		/// <param name="view">The <see cref="EditorView"/> being drawn.</param>
		/// <param name="orientation">The <see cref="Orientation"/> of the split.</param>
		public override void DrawEditorViewSplitButton(PaintEventArgs e, Rectangle bounds, EditorView view, Orientation orientation)
		{
			e.Graphics.FillRectangle(SystemBrushes.Control, bounds);
			// The border color is halfway between Control and ControlDark. The rectangle is
			// reduced by one in width and height, because DrawRectangle draws its right and bottom
			// edges on the pixel at Left + Width.
			Pen borderPen = new Pen(UIColor.FromMix(SystemColors.Control, SystemColors.ControlDark, 0.5f).ToColor());
			e.Graphics.DrawRectangle(borderPen, bounds.Left, bounds.Top, bounds.Width - 1, bounds.Height - 1);
			// The pen is created for each call and must be disposed here, or a GDI+ handle is
			// leaked on every paint.
			borderPen.Dispose();
		}

        /// <summary>
        /// Draws the indicator margin background.
        /// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The boundaries of the indicator margin.</param>
        /// <param name="view">The <see cref="EditorView"/> being drawn.</param>
        /// <overloads>
        /// Draws the indicator margin background.
        /// </overloads>
        /// <remarks>
        /// This method requires that the <see cref="BackgroundFill"/> for the indicator margin does not draw beyond the bounds given. 
        /// </remarks>
        public override void DrawIndicatorMarginBackground(PaintEventArgs e, Rectangle bounds, EditorView view)
        {
            // Only the part that falls inside the clip rectangle is filled. The full bounds are
            // still passed along so that gradient or image fills are laid out against the whole
            // margin and not just the clipped piece. This is why the fill must not draw outside
            // those bounds.
            Rectangle paintBounds = Rectangle.Intersect(bounds, e.ClipRectangle);
            // An empty intersection means this margin is not being repainted, so nothing is drawn.
            if ((paintBounds.Width > 0) && (paintBounds.Height > 0))
            {
                this.indicatorMarginBackgroundFill.Draw(e.Graphics, paintBounds, bounds);

                // The border is only drawn when the clipped paint area reaches the margin's right
                // edge; otherwise the one-pixel line would be drawn in the wrong place.
                // DashStyle.Custom means no border at all.
                if ((paintBounds.Right == bounds.Right) && (this.indicatorMarginBorderDashStyle != DashStyle.Custom))
                {
                    Pen borderPen = new Pen(this.indicatorMarginBorderColor);
                    // Solid is the default for a new Pen, so the style is only assigned when it
                    // differs.
                    if (this.indicatorMarginBorderDashStyle != DashStyle.Solid)
                        borderPen.DashStyle = this.indicatorMarginBorderDashStyle;
                    // Shifts the dash pattern start by the view's scroll position plus the paint
                    // top, so a dotted or dashed border lines up across separate partial repaints
                    // and while scrolling. Example: FirstVisibleY 37, paint top 10, pattern length
                    // 4 gives an offset of 47 % 4 = 3, so the line starts 3 pixels higher and the
                    // pattern stays in phase with the document.
                    int borderOffset = (view.FirstVisibleY + paintBounds.Top) % (SyntaxEditorRenderer.GetDashStylePatternLength(borderPen.DashStyle));
                    // The line is drawn one pixel inside the right edge, because Right is
                    // exclusive. The start is moved up by the dash offset, and the clip region
                    // hides the extra part above the paint area.
                    e.Graphics.DrawLine(borderPen, paintBounds.Right - 1, Math.Max(bounds.Top, paintBounds.Top) - borderOffset, paintBounds.Right - 1, Math.Min(bounds.Bottom, paintBounds.Bottom));
                    borderPen.Dispose();
                }
            }
        }

        /// <summary>
        /// Draws a display line in the indicator margin.
        /// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The boundaries of where the display line is to be drawn.</param>
        /// <param name="view">The <see cref="EditorView"/> being drawn.</param>
        /// <param name="documentLine">The <see cref="DocumentLine"/> for the line to render.</param>
        /// <param name="displayLine">The <see cref="DisplayLine"/> for the line to render.</param>
        public override void DrawIndicatorMarginDisplayLine(PaintEventArgs e, Rectangle bounds, EditorView view, DocumentLine documentLine, DisplayLine displayLine)
        {
            // The current line highlight is drawn first, so the glyphs or text drawn after it show
            // on top.
            if ((this.CurrentLineHighlightExtendsToMargins) && (view.IsDisplayLineHighlighted(displayLine)))
            {
                this.DrawCurrentLineHighlightBackground(e, bounds);
                this.DrawCurrentLineHighlightBorder(e, bounds);
            }

            // Only the first display line of a wrapped document line gets glyphs. Later wrapped
            // segments start at a different offset and return early. A null document line, such as
            // past the end of the document, draws nothing beyond the highlight.
            if ((documentLine == null) || (displayLine.StartOffset != documentLine.StartOffset))
                return;

            // if this displayLine is the start of a DocumentLine, draw indicator glyphs contained in it
            if (displayLine.IsFirstForDocumentLine)
            {
                foreach (Indicator indicator in documentLine.GetAllVisibleIndicators())
                {
                    if (indicator.HasGlyph)
                    {
                        SpanIndicator spanIndicator = indicator as SpanIndicator;
                        if (spanIndicator != null)
                        {
                            // A span indicator's glyph is only drawn on the line where its range
                            // starts. Indicators whose start is outside this line's offsets are
                            // skipped, so a multi-line span does not repeat its glyph on every
                            // line it covers.
                            if (spanIndicator.TextRange.StartOffset < documentLine.StartOffset || spanIndicator.TextRange.StartOffset > documentLine.EndOffset)
                                continue;
                        }
                        indicator.DrawGlyph(e, bounds);
                    }
                }
            }
        }

        /// <summary>
        /// Draws the line number margin background.
        /// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The boundaries of the line number margin.</param>
        /// <param name="view">The <see cref="EditorView"/> being drawn.</param>
        /// <overloads>
        /// Draws the line number margin background.
        /// </overloads>
        /// <remarks>
        /// This method requires that the <see cref="BackgroundFill"/>s for the line number margin does not draw beyond the bounds given. 
        /// </remarks>
        public override void DrawLineNumberMarginBackground(PaintEventArgs e, Rectangle bounds, EditorView view)
        {
            Rectangle paintBounds = Rectangle.Intersect(bounds, e.ClipRectangle);
            if ((paintBounds.Width > 0) && (paintBounds.Height > 0))
            {
                // Disabled fills are used when the control is disabled, and also when the document
                // is read-only and UseDisabledRenderingForReadOnlyMode is on.
                if ((!view.SyntaxEditor.Enabled) || ((view.SyntaxEditor.UseDisabledRenderingForReadOnlyMode) && (view.SyntaxEditor.Document.ReadOnly)))
                    this.lineNumberMarginDisabledBackgroundFill.Draw(e.Graphics, paintBounds, bounds);
                else
                    this.lineNumberMarginBackgroundFill.Draw(e.Graphics, paintBounds, bounds);

                if ((paintBounds.Right == bounds.Right) && (this.lineNumberMarginBorderDashStyle != DashStyle.Custom))
                {
                    Pen borderPen = new Pen(this.lineNumberMarginBorderColor);
                    if (this.lineNumberMarginBorderDashStyle != DashStyle.Solid)
                        borderPen.DashStyle = this.lineNumberMarginBorderDashStyle;
                    // Uses the same dash phase rule as the indicator margin border, so the dotted
                    // line number margin border (the default is Dot) does not shift on each
                    // partial repaint or scroll.
                    int borderOffset = (view.FirstVisibleY + paintBounds.Top) % (SyntaxEditorRenderer.GetDashStylePatternLength(borderPen.DashStyle));
                    e.Graphics.DrawLine(borderPen, paintBounds.Right - 1, Math.Max(bounds.Top, paintBounds.Top) - borderOffset, paintBounds.Right - 1, Math.Min(bounds.Bottom, paintBounds.Bottom));
                    borderPen.Dispose();
                }
            }
        }

        /// <summary>
        /// Draws a display line in the line number margin.
        /// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The boundaries of where the display line is to be drawn.</param>
        /// <param name="view">The <see cref="EditorView"/> being drawn.</param>
        /// <param name="documentLine">The <see cref="DocumentLine"/> for the line to render.</param>
        /// <param name="displayLine">The <see cref="DisplayLine"/> for the line to render.</param>
        public override void DrawLineNumberMarginDisplayLine(PaintEventArgs e, Rectangle bounds, EditorView view, DocumentLine documentLine, DisplayLine displayLine)
        {
            if ((this.CurrentLineHighlightExtendsToMargins) && (view.IsDisplayLineHighlighted(displayLine)))
            {
                this.DrawCurrentLineHighlightBackground(e, bounds);
                this.DrawCurrentLineHighlightBorder(e, bounds);
            }

            // Line numbers are only drawn on the first display line of a document line. Wrapped
            // continuation lines stay blank.
            if ((documentLine == null) || (displayLine.StartOffset != documentLine.StartOffset))
                return;

            // A custom line number takes priority. Otherwise the number is the numbering base plus
            // the zero-based line index. Example: with base 1, index 0 shows as "1".
            string text = documentLine.CustomLineNumber;
            if (text == null)
                text = (view.SyntaxEditor.Document.AutoLineNumberingBase + documentLine.Index).ToString();
            SolidBrush brush = new SolidBrush(this.lineNumberMarginForeColor);
            StringFormat stringFormat = DrawingHelper.GetStringFormat(this.lineNumberMarginTextAlignment, StringAlignment.Center, StringTrimming.None, false, false);
            // NoClip lets a number that is a little wider than the margin still show in full and
            // not be cut.
            stringFormat.FormatFlags |= StringFormatFlags.NoClip;
            // The text rectangle is inset 2 pixels on the left and 3 on the right, and is one
            // pixel shorter than the line, so the text stays clear of the right border.
            e.Graphics.DrawString(text, view.SyntaxEditor.LineNumberMarginFont, brush, new Rectangle(bounds.Left + 2, bounds.Top, bounds.Width - 5, bounds.Height - 1), stringFormat);
            stringFormat.Dispose();
            brush.Dispose();
        }

        /// <summary>
        /// Draws a <see cref="QuaneniaSoftware.WinUICore.ScrollBar"/> background.
        /// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The boundaries of the scrollbar.</param>
        /// <param name="scrollBar">The <see cref="QuaneniaSoftware.WinUICore.ScrollBar"/> being drawn.</param>
        /// <overloads>
        /// Draws the scroll bar background.
        /// </overloads>
        public override void DrawScrollBarBackground(PaintEventArgs e, Rectangle bounds, QuaneniaSoftware.WinUICore.ScrollBar scrollBar)
        {
            // Without visual styles, the base renderer draws the classic look.
            if (VisualStyleRenderer.IsSupported)
            {
                if (scrollBar.Enabled)
                {
                    Rectangle imgBounds = scrollBar.BarrelBeforeThumbBounds;
                    if ((imgBounds.Width > 0) && (imgBounds.Height > 0))
                    {
                        // The track segment whose large scroll command is running is drawn
                        // pressed.
                        bool isHot = (scrollBar.CurrentScrollCommand == scrollBar.DecreaseLargeCommand);
                        if (scrollBar.Orientation == Orientation.Horizontal)
                            new VisualStyleRenderer(isHot ? VisualStyleElement.ScrollBar.LeftTrackHorizontal.Pressed : VisualStyleElement.ScrollBar.LeftTrackHorizontal.Normal).DrawBackground(e.Graphics, imgBounds, e.ClipRectangle);
                        else
                            new VisualStyleRenderer(isHot ? VisualStyleElement.ScrollBar.UpperTrackVertical.Pressed : VisualStyleElement.ScrollBar.UpperTrackVertical.Normal).DrawBackground(e.Graphics, imgBounds, e.ClipRectangle);
                    }

                    imgBounds = scrollBar.BarrelAfterThumbBounds;
                    if ((imgBounds.Width > 0) && (imgBounds.Height > 0))
                    {
                        bool isHot = (scrollBar.CurrentScrollCommand == scrollBar.IncreaseLargeCommand);
                        if (scrollBar.Orientation == Orientation.Horizontal)
                            new VisualStyleRenderer(isHot ? VisualStyleElement.ScrollBar.RightTrackHorizontal.Pressed : VisualStyleElement.ScrollBar.RightTrackHorizontal.Normal).DrawBackground(e.Graphics, imgBounds, e.ClipRectangle);
                        else
                            new VisualStyleRenderer(isHot ? VisualStyleElement.ScrollBar.LowerTrackVertical.Pressed : VisualStyleElement.ScrollBar.LowerTrackVertical.Normal).DrawBackground(e.Graphics, imgBounds, e.ClipRectangle);
                    }
                }
                else
                {
                    // A disabled scroll bar draws one disabled track over its whole bounds, not
                    // split at the thumb.
                    if (scrollBar.Orientation == Orientation.Horizontal)
                        new VisualStyleRenderer(VisualStyleElement.ScrollBar.RightTrackHorizontal.Disabled).DrawBackground(e.Graphics, bounds, e.ClipRectangle);
                    else
                        new VisualStyleRenderer(VisualStyleElement.ScrollBar.LowerTrackVertical.Disabled).DrawBackground(e.Graphics, bounds, e.ClipRectangle);
                }
            }
            else
				base.DrawScrollBarBackground(e, bounds, scrollBar);
        }

        /// <summary>
        /// Draws the scroll bar block background.
        /// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The boundaries of the scrollbar block.</param>
        /// <param name="view">The <see cref="EditorView"/> being drawn.</param>
        /// <overloads>
        /// Draws the scroll bar background.
        /// </overloads>
        /// <remarks>
        /// This method requires that the <see cref="BackgroundFill"/> for the scroll bar block does not draw beyond the bounds given. 
        /// </remarks>
        public override void DrawScrollBarBlockBackground(PaintEventArgs e, Rectangle bounds, EditorView view)
        {
            Rectangle paintBounds = Rectangle.Intersect(bounds, e.ClipRectangle);
            if ((paintBounds.Width > 0) && (paintBounds.Height > 0))
                this.scrollBarBlockBackgroundFill.Draw(e.Graphics, paintBounds, bounds);
        }

        /// <summary>
        /// Draws a <see cref="ScrollBarButton"/>.
        /// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The boundaries of the button.</param>
        /// <param name="button">The <see cref="ScrollBarButton"/> to draw.</param>
        /// <overloads>
        /// Draws a <see cref="ScrollBarButton"/>.
        /// </overloads>
        public override void DrawScrollBarButton(PaintEventArgs e, Rectangle bounds, ScrollBarButton button)
        {
            if (VisualStyleRenderer.IsSupported)
            {
                var drawState = button.GetDrawState();
                // Only the small decrease and increase commands are drawn here. A button tied to
                // any other command draws nothing when visual styles are on.
                if (button.CommandLink.Command == button.ScrollBar.DecreaseSmallCommand)
                {
                    if (button.ScrollBar.Orientation == Orientation.Horizontal)
                    {
                        if ((drawState & UIElementDrawState.Disabled) == UIElementDrawState.Disabled)
                            new VisualStyleRenderer(VisualStyleElement.ScrollBar.ArrowButton.LeftDisabled).DrawBackground(e.Graphics, bounds, e.ClipRectangle);
                        else if ((drawState & UIElementDrawState.Pressed) == UIElementDrawState.Pressed)
                            new VisualStyleRenderer(VisualStyleElement.ScrollBar.ArrowButton.LeftPressed).DrawBackground(e.Graphics, bounds, e.ClipRectangle);
                        else if ((drawState & UIElementDrawState.Hot) == UIElementDrawState.Hot)
                            new VisualStyleRenderer(VisualStyleElement.ScrollBar.ArrowButton.LeftHot).DrawBackground(e.Graphics, bounds, e.ClipRectangle);
                        else
                            new VisualStyleRenderer(VisualStyleElement.ScrollBar.ArrowButton.LeftNormal).DrawBackground(e.Graphics, bounds, e.ClipRectangle);
                    }
                    else
                    {
                        if ((drawState & UIElementDrawState.Disabled) == UIElementDrawState.Disabled)
                            new VisualStyleRenderer(VisualStyleElement.ScrollBar.ArrowButton.UpDisabled).DrawBackground(e.Graphics, bounds, e.ClipRectangle);
                        else if ((drawState & UIElementDrawState.Pressed) == UIElementDrawState.Pressed)
                            new VisualStyleRenderer(VisualStyleElement.ScrollBar.ArrowButton.UpPressed).DrawBackground(e.Graphics, bounds, e.ClipRectangle);
                        else if ((drawState & UIElementDrawState.Hot) == UIElementDrawState.Hot)
                            new VisualStyleRenderer(VisualStyleElement.ScrollBar.ArrowButton.UpHot).DrawBackground(e.Graphics, bounds, e.ClipRectangle);
                        else
                            new VisualStyleRenderer(VisualStyleElement.ScrollBar.ArrowButton.UpNormal).DrawBackground(e.Graphics, bounds, e.ClipRectangle);
                    }
                }
                else if (button.CommandLink.Command == button.ScrollBar.IncreaseSmallCommand)
                {
                    if (button.ScrollBar.Orientation == Orientation.Horizontal)
                    {
                        if ((drawState & UIElementDrawState.Disabled) == UIElementDrawState.Disabled)
                            new VisualStyleRenderer(VisualStyleElement.ScrollBar.ArrowButton.RightDisabled).DrawBackground(e.Graphics, bounds, e.ClipRectangle);
                        else if ((drawState & UIElementDrawState.Pressed) == UIElementDrawState.Pressed)
                            new VisualStyleRenderer(VisualStyleElement.ScrollBar.ArrowButton.RightPressed).DrawBackground(e.Graphics, bounds, e.ClipRectangle);
                        else if ((drawState & UIElementDrawState.Hot) == UIElementDrawState.Hot)
                            new VisualStyleRenderer(VisualStyleElement.ScrollBar.ArrowButton.RightHot).DrawBackground(e.Graphics, bounds, e.ClipRectangle);
                        else
                            new VisualStyleRenderer(VisualStyleElement.ScrollBar.ArrowButton.RightNormal).DrawBackground(e.Graphics, bounds, e.ClipRectangle);
                    }
                    else
                    {
                        if ((drawState & UIElementDrawState.Disabled) == UIElementDrawState.Disabled)
                            new VisualStyleRenderer(VisualStyleElement.ScrollBar.ArrowButton.DownDisabled).DrawBackground(e.Graphics, bounds, e.ClipRectangle);
                        else if ((drawState & UIElementDrawState.Pressed) == UIElementDrawState.Pressed)
                            new VisualStyleRenderer(VisualStyleElement.ScrollBar.ArrowButton.DownPressed).DrawBackground(e.Graphics, bounds, e.ClipRectangle);
                        else if ((drawState & UIElementDrawState.Hot) == UIElementDrawState.Hot)
                            new VisualStyleRenderer(VisualStyleElement.ScrollBar.ArrowButton.DownHot).DrawBackground(e.Graphics, bounds, e.ClipRectangle);
                        else
                            new VisualStyleRenderer(VisualStyleElement.ScrollBar.ArrowButton.DownNormal).DrawBackground(e.Graphics, bounds, e.ClipRectangle);
                    }
                }
            }
            else
				base.DrawScrollBarButton(e, bounds, button);
		}

        /// <summary>
        /// Draws a <see cref="ScrollBarThumb"/>.
        /// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The boundaries of the thumb.</param>
        /// <param name="thumb">The <see cref="ScrollBarThumb"/> to draw.</param>
        /// <overloads>
        /// Draws the scroll bar thumb.
        /// </overloads>
        public override void DrawScrollBarThumb(PaintEventArgs e, Rectangle bounds, ScrollBarThumb thumb)
        {
            // A disabled scroll bar draws no thumb at all.
            if (thumb.ScrollBar.Enabled)
            {
                if (VisualStyleRenderer.IsSupported)
                {
                    UIElementDrawState drawState = thumb.GetDrawState();
                    if (thumb.ScrollBar.Orientation == Orientation.Horizontal)
                    {
                        if ((drawState & UIElementDrawState.Pressed) == UIElementDrawState.Pressed)
                            new VisualStyleRenderer(VisualStyleElement.ScrollBar.ThumbButtonHorizontal.Pressed).DrawBackground(e.Graphics, bounds, e.ClipRectangle);
                        else if ((drawState & UIElementDrawState.Hot) == UIElementDrawState.Hot)
                            new VisualStyleRenderer(VisualStyleElement.ScrollBar.ThumbButtonHorizontal.Hot).DrawBackground(e.Graphics, bounds, e.ClipRectangle);
                        else
                            new VisualStyleRenderer(VisualStyleElement.ScrollBar.ThumbButtonHorizontal.Normal).DrawBackground(e.Graphics, bounds, e.ClipRectangle);
                    }
                    else
                    {
                        if ((drawState & UIElementDrawState.Pressed) == UIElementDrawState.Pressed)
                            new VisualStyleRenderer(VisualStyleElement.ScrollBar.ThumbButtonVertical.Pressed).DrawBackground(e.Graphics, bounds, e.ClipRectangle);
                        else if ((drawState & UIElementDrawState.Hot) == UIElementDrawState.Hot)
                            new VisualStyleRenderer(VisualStyleElement.ScrollBar.ThumbButtonVertical.Hot).DrawBackground(e.Graphics, bounds, e.ClipRectangle);
                        else
                            new VisualStyleRenderer(VisualStyleElement.ScrollBar.ThumbButtonVertical.Normal).DrawBackground(e.Graphics, bounds, e.ClipRectangle);
                    }

                    // The gripper is only drawn when the thumb is more than 10 pixels in both
                    // directions, so it does not crowd a small thumb.
                    if (bounds.Width > 10 && bounds.Height > 10)
                    {
                        if (thumb.ScrollBar.Orientation == Orientation.Horizontal)
                            new VisualStyleRenderer(VisualStyleElement.ScrollBar.GripperHorizontal.Normal).DrawBackground(e.Graphics, bounds, e.ClipRectangle);
                        else
                            new VisualStyleRenderer(VisualStyleElement.ScrollBar.GripperVertical.Normal).DrawBackground(e.Graphics, bounds, e.ClipRectangle);
                    }
                }
                else
                    base.DrawScrollBarThumb(e, bounds, thumb);
            }
        }

        /// <summary>
        /// Draws the selection margin background.
        /// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The boundaries of the selection margin.</param>
        /// <param name="view">The <see cref="EditorView"/> being drawn.</param>
        /// <overloads>
        /// Draws the selection margin background.
        /// </overloads>
        /// <remarks>
        /// This method requires that the <see cref="BackgroundFill"/>s for the selection margin does not draw beyond the bounds given. 
        /// </remarks>
        public override void DrawSelectionMarginBackground(PaintEventArgs e, Rectangle bounds, EditorView view)
        {
            Rectangle paintBounds = Rectangle.Intersect(bounds, e.ClipRectangle);
            if ((paintBounds.Width > 0) && (paintBounds.Height > 0))
            {
                if ((!view.SyntaxEditor.Enabled) || ((view.SyntaxEditor.UseDisabledRenderingForReadOnlyMode) && (view.SyntaxEditor.Document.ReadOnly)))
                    this.selectionMarginDisabledBackgroundFill.Draw(e.Graphics, paintBounds, bounds);
                else
                    this.selectionMarginBackgroundFill.Draw(e.Graphics, paintBounds, bounds);

                if ((paintBounds.Right == bounds.Right) && (this.selectionMarginBorderDashStyle != DashStyle.Custom))
                {
                    Pen borderPen = new Pen(this.selectionMarginBorderColor);
                    if (this.selectionMarginBorderDashStyle != DashStyle.Solid)
                        borderPen.DashStyle = this.selectionMarginBorderDashStyle;
                    // Keeps the dash phase tied to document position, so the pattern matches
                    // between separate invalidated strips of the margin.
                    int borderOffset = (view.FirstVisibleY + paintBounds.Top) % (SyntaxEditorRenderer.GetDashStylePatternLength(borderPen.DashStyle));
                    e.Graphics.DrawLine(borderPen, paintBounds.Right - 1, Math.Max(bounds.Top, paintBounds.Top) - borderOffset, paintBounds.Right - 1, Math.Min(bounds.Bottom, paintBounds.Bottom));
                    borderPen.Dispose();
                }
            }
        }

        /// <summary>
        /// Draws a display line in the selection margin.
        /// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The boundaries of where the display line is to be drawn.</param>
        /// <param name="view">The <see cref="EditorView"/> being drawn.</param>
        /// <param name="documentLine">The <see cref="DocumentLine"/> for the line to render.</param>
        /// <param name="displayLine">The <see cref="DisplayLine"/> for the line to render.</param>
        public override void DrawSelectionMarginDisplayLine(PaintEventArgs e, Rectangle bounds, EditorView view, DocumentLine documentLine, DisplayLine displayLine)
        {
			// The background and border are split here, unlike in the other margins, so the marks
			// and dividers are drawn between the two.
			bool highlightRow = (this.CurrentLineHighlightExtendsToMargins) && (view.IsDisplayLineHighlighted(displayLine));
			if (highlightRow)
				this.DrawCurrentLineHighlightBackground(e, bounds);

			if (documentLine == null) 
	            return;

            // This length is limited to at least 8 pixels and otherwise follows the smaller of
            // height minus 9 or width minus 6. Half of it sets the width of the change mark strip.
            // Example: 16 by 20 bounds give max(8, min(7, 14)) = 8, so the mark is 3 pixels wide.
            int wordWrapIndicatorLength = Math.Max(8, Math.Min(bounds.Height - 9, bounds.Width - 6));

            // In print views, marks are only drawn when the print settings ask for them.
            if ((!view.IsPrintView) || (view.SyntaxEditor.PrintSettings.SelectionMarginMarksVisible))
            {
                Color
                    markColor = documentLine.SelectionMarginMarkColor;
                // An explicit mark color on the document line takes priority. Otherwise the color
                // comes from the display line's change type, and lines with no changes stay
                // Color.Empty and get no mark.
                if (markColor == Color.Empty)
                {
                    switch (displayLine.LineModificationChangeType)
                    {
                        case UndoableModificationChangeType.UnsavedChanges :
                            markColor = this.LineModificationMarkingUnsavedColor;
                            break;
                        case UndoableModificationChangeType.SavedChanges :
                            markColor = this.LineModificationMarkingSavedColor;
                            break;
                    }
                }
                if (markColor != Color.Empty)
                {
                    SolidBrush brush = new SolidBrush(markColor);
                    e.Graphics.FillRectangle(brush, bounds.Left, bounds.Top, (wordWrapIndicatorLength / 2) - 1, bounds.Height);
                    brush.Dispose();
                }
            }

                if (view.SyntaxEditor.Document.Outlining.Mode != OutliningMode.None)
                {
                    if ((!view.IsPrintView) || (view.SyntaxEditor.PrintSettings.OutliningIndicatorsVisible))
                        this.DrawOutliningIndicator(e, bounds, view, documentLine, displayLine);
                }

			if ((view.SyntaxEditor.ContentDividersVisible))
			{
				// Content dividers start just to the right of the change mark strip, so they do
				// not draw over it.
				int innerBoundsLeft = bounds.Left + (wordWrapIndicatorLength / 2) + 1;
				if (displayLine.HasContentDividerBefore)
				{
					Pen borderPen = new Pen(this.ContentDividerColor);
					if (this.ContentDividerDashStyle != DashStyle.Solid)
						borderPen.DashStyle = this.ContentDividerDashStyle;

					e.Graphics.DrawLine(borderPen, innerBoundsLeft, bounds.Top, bounds.Right - 1, bounds.Top);
					borderPen.Dispose();
				}
				if (displayLine.HasContentDividerAfter)
				{
					Pen borderPen = new Pen(this.ContentDividerColor);
					if (this.ContentDividerDashStyle != DashStyle.Solid)
						borderPen.DashStyle = this.ContentDividerDashStyle;

					e.Graphics.DrawLine(borderPen, innerBoundsLeft, bounds.Bottom - 1, bounds.Right - 1, bounds.Bottom - 1);
					borderPen.Dispose();
				}
			}

			// The highlight border is drawn last, so the marks, outlining glyphs and dividers do
			// not cover it.
			if (highlightRow)
				this.DrawCurrentLineHighlightBorder(e, bounds);
        }	

        /// <summary>
        /// Draws the text area background.
        /// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The boundaries of the text area.</param>
        /// <param name="view">The <see cref="EditorView"/> being drawn.</param>
        /// <overloads>
        /// Draws the text area background.
        /// </overloads>
        /// <remarks>
        /// This method requires that the <see cref="BackgroundFill"/>s for the text area does not draw beyond the bounds given. 
        /// </remarks>
        public override void DrawTextAreaBackground(PaintEventArgs e, Rectangle bounds, EditorView view)
        {
            Rectangle paintBounds = Rectangle.Intersect(bounds, e.ClipRectangle);
            if ((paintBounds.Width > 0) && (paintBounds.Height > 0))
            {
                if ((!view.SyntaxEditor.Enabled) || ((view.SyntaxEditor.UseDisabledRenderingForReadOnlyMode) && (view.SyntaxEditor.Document.ReadOnly)))
                    this.textAreaDisabledBackgroundFill.Draw(e.Graphics, paintBounds, bounds);
                else
                    this.textAreaBackgroundFill.Draw(e.Graphics, paintBounds, bounds);
            }
        }

        /// <summary>
        /// Draws the user margin background.
        /// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The boundaries of the user margin.</param>
        /// <param name="view">The <see cref="EditorView"/> being drawn.</param>
        /// <overloads>
        /// Draws the user margin background.
        /// </overloads>
        /// <remarks>
        /// This method requires that the <see cref="BackgroundFill"/>s for the user margin does not draw beyond the bounds given. 
        /// </remarks>
        public override void DrawUserMarginBackground(PaintEventArgs e, Rectangle bounds, EditorView view)
        {
            Rectangle paintBounds = Rectangle.Intersect(bounds, e.ClipRectangle);
            if ((paintBounds.Width > 0) && (paintBounds.Height > 0))
            {
                if ((!view.SyntaxEditor.Enabled) || ((view.SyntaxEditor.UseDisabledRenderingForReadOnlyMode) && (view.SyntaxEditor.Document.ReadOnly)))
                    this.userMarginDisabledBackgroundFill.Draw(e.Graphics, paintBounds, bounds);
                else
                    this.userMarginBackgroundFill.Draw(e.Graphics, paintBounds, bounds);

                if ((paintBounds.Right == bounds.Right) && (this.userMarginBorderDashStyle != DashStyle.Custom))
                {
                    Pen borderPen = new Pen(this.userMarginBorderColor);
                    if (this.userMarginBorderDashStyle != DashStyle.Solid)
                        borderPen.DashStyle = this.userMarginBorderDashStyle;
                    // Keeps the dash phase tied to document position, so repaints of part of the
                    // user margin line up with what was already drawn.
                    int borderOffset = (view.FirstVisibleY + paintBounds.Top) % (SyntaxEditorRenderer.GetDashStylePatternLength(borderPen.DashStyle));
                    e.Graphics.DrawLine(borderPen, paintBounds.Right - 1, Math.Max(bounds.Top, paintBounds.Top) - borderOffset, paintBounds.Right - 1, Math.Min(bounds.Bottom, paintBounds.Bottom));
                    borderPen.Dispose();
                }
            }
        }

        /// <summary>
        /// Draws a display line in the user margin.
        /// </summary>
        /// <param name="e">A <see cref="UserMarginPaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The boundaries of where the display line is to be drawn.</param>
        /// <param name="view">The <see cref="EditorView"/> being drawn.</param>
        /// <param name="documentLine">The <see cref="DocumentLine"/> for the line to render.</param>
        /// <param name="displayLine">The <see cref="DisplayLine"/> for the line to render.</param>
        public override void DrawUserMarginDisplayLine(UserMarginPaintEventArgs e, Rectangle bounds, EditorView view, DocumentLine documentLine, DisplayLine displayLine)
        {
            if ((this.CurrentLineHighlightExtendsToMargins) && (view.IsDisplayLineHighlighted(displayLine)))
            {
                this.DrawCurrentLineHighlightBackground(e, bounds);
                this.DrawCurrentLineHighlightBorder(e, bounds);
            }

            // Handlers may set the text, font and color. Any font or color left unset afterwards
            // falls back to the renderer's defaults. Null text draws nothing.
            view.SyntaxEditor.OnUserMarginPaint(e);

            if (e.Text != null)
            {
                // Set default font
                if (e.Font == null)
                    e.Font = view.SyntaxEditor.UserMarginFont;

                // Set default fore color
                if (e.ForeColor == Color.Empty)
                    e.ForeColor = this.userMarginForeColor;

                // Create the new brush
                Brush brush = new SolidBrush(e.ForeColor);

                // Create the string format
                StringFormat stringFormat = DrawingHelper.GetStringFormat(this.userMarginTextAlignment, StringAlignment.Center, StringTrimming.None, false, false);

                // Draw the text
                e.Graphics.DrawString(e.Text, e.Font, brush, new Rectangle(bounds.Left + 2, bounds.Top, bounds.Width - 5, bounds.Height - 1), stringFormat);

                // Dispose
                stringFormat.Dispose();
                brush.Dispose();
            }
        }

        /// <summary>
        /// Draws the word wrap margin background.
        /// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The boundaries of the word wrap margin.</param>
        /// <param name="view">The <see cref="EditorView"/> being drawn.</param>
        /// <overloads>
        /// Draws the word wrap margin background.
        /// </overloads>
        /// <remarks>
        /// This method requires that the <see cref="BackgroundFill"/> for the word wrap margin does not draw beyond the bounds given. 
        /// </remarks>
        public override void DrawWordWrapMarginBackground(PaintEventArgs e, Rectangle bounds, EditorView view)
        {
            Rectangle paintBounds = Rectangle.Intersect(bounds, e.ClipRectangle);
            if ((paintBounds.Width > 0) && (paintBounds.Height > 0))
            {
                this.wordWrapMarginBackgroundFill.Draw(e.Graphics, paintBounds, bounds);

                // The word wrap margin has its border on the left edge, not the right. So it is
                // drawn only when the painted strip reaches the margin's left side.
                if ((paintBounds.Left == bounds.Left) && (this.wordWrapMarginBorderDashStyle != DashStyle.Custom))
                {
                    Pen borderPen = new Pen(this.wordWrapMarginBorderColor);
                    if (this.wordWrapMarginBorderDashStyle != DashStyle.Solid)
                        borderPen.DashStyle = this.wordWrapMarginBorderDashStyle;
                    // Keeps the dash phase tied to document position, as the other margin borders
                    // do, but here the border sits on the left edge.
                    int borderOffset = (view.FirstVisibleY + paintBounds.Top) % (SyntaxEditorRenderer.GetDashStylePatternLength(borderPen.DashStyle));
                    e.Graphics.DrawLine(borderPen, paintBounds.Left, Math.Max(bounds.Top, paintBounds.Top) - borderOffset, paintBounds.Left, Math.Min(bounds.Bottom, paintBounds.Bottom));
                    borderPen.Dispose();
                }
            }
        }

        /// <summary>
        /// Draws a splitter in a split view.
        /// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The boundaries of the splitter.</param>
		/// <param name="syntaxEditor">The <see cref="SyntaxEditor"/> being drawn.</param>
        /// <param name="orientation">The <see cref="Orientation"/> of the split.</param>
        public override void DrawSplitter(PaintEventArgs e, Rectangle bounds, SyntaxEditor syntaxEditor, Orientation orientation)
        {
			// Only the edge facing across the split is passed to the fill: the top edge for a
			// horizontal split and the left edge for a vertical one.
			this.splitterBackgroundFill.Draw(e.Graphics, bounds, (orientation == Orientation.Horizontal ? Sides.Top : Sides.Left));
        }

        /// <summary>
        /// Returns the width of the border on an <see cref="EditorView"/>.
        /// </summary>
        /// <value>The width of the border on an <see cref="EditorView"/>.</value>
        public override int EditorViewBorderWidth
        {
            get
            {
                // Falls back to a width of 1 when no border has been set yet.
                return (this.border != null ? this.border.GetBorderWidth() : 1);
            }
        }

        /// <summary>
        /// Gets the <see cref="BackgroundFill"/> for the default indicator margin background.
        /// </summary>
        /// <value>The <see cref="BackgroundFill"/> for the default indicator margin background. The default is solid <see cref="SystemColors.Control"/>.</value>
        /// <exception cref="ArgumentNullException">The property is being set to <see langword="null"/>.</exception>
        [Category("Appearance"), Description("The BackgroundFill for the indicator margin.")]
        public QuaneniaSoftware.Drawing.BackgroundFill IndicatorMarginBackgroundFill
        {
            get
            {
                return this.indicatorMarginBackgroundFill;
            }
            set
            {
                if (value == null) 
                    throw new ArgumentNullException();
                // Setting the same instance again does nothing, so the handler is not added twice.
                if (this.indicatorMarginBackgroundFill == value) 
                    return;
                // The handler is moved from the old fill to the new one, so only the current fill
                // triggers change notices.
                if (this.indicatorMarginBackgroundFill != null) 
                    this.indicatorMarginBackgroundFill.PropertyChanged -= new EventHandler(this.NotifyPropertyChanged);

                this.indicatorMarginBackgroundFill = value;

                if (this.indicatorMarginBackgroundFill != null) 
                    this.indicatorMarginBackgroundFill.PropertyChanged += new EventHandler(this.NotifyPropertyChanged);

                OnPropertyChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resets the value of the <see cref="IndicatorMarginBackgroundFill"/> property to its default value.
        /// </summary>
        public virtual void ResetIndicatorMarginBackgroundFill()
        {
            this.IndicatorMarginBackgroundFill = new SolidColorBackgroundFill(SystemColors.Control);
        }

        /// <summary>
        /// Determines whether the <see cref="IndicatorMarginBackgroundFill"/> property should be persisted.
        /// </summary>
        public virtual bool ShouldSerializeIndicatorMarginBackgroundFill()
        {
            return ((this.IndicatorMarginBackgroundFill == null) || (!this.IndicatorMarginBackgroundFill.Equals(new SolidColorBackgroundFill(SystemColors.Control))));
        }

        /// <summary>
        /// Gets the <see cref="Color"/> to use when drawing the border of the indicator margin.
        /// </summary>
        /// <value>The <see cref="Color"/> to use when drawing the border of the indicator margin. The default is <see cref="SystemColors.ControlDark"/>.</value>
        [Category("Appearance"), Description("The Color to use when drawing the border of the indicator margin.")]
        public Color IndicatorMarginBorderColor
        {
            get
            {
                return this.indicatorMarginBorderColor;
            }
            set
            {
                if (this.indicatorMarginBorderColor == value) 
                    return;
                
                this.indicatorMarginBorderColor = value;

                OnPropertyChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resets the value of the <see cref="IndicatorMarginBorderColor"/> property to its default value.
        /// </summary>
        public virtual void ResetIndicatorMarginBorderColor()
        {
            this.IndicatorMarginBorderColor = SystemColors.ControlDark;
        }

        /// <summary>
        /// Determines whether the <see cref="IndicatorMarginBorderColor"/> property should be persisted.
        /// </summary>
        public virtual bool ShouldSerializeIndicatorMarginBorderColor()
        {
            return (this.IndicatorMarginBorderColor != SystemColors.ControlDark);
        }

        /// <summary>
        /// Gets the <see cref="DashStyle"/> to use when drawing the border of the indicator margin.
        /// </summary>
        /// <value>The <see cref="DashStyle"/> to use when drawing the border of the indicator margin. The default is the value <see cref="DashStyle.Custom"/>, which draws no border.</value>
        [Category("Appearance"), Description("The DashStyle to use when drawing the border of the indicator margin.")]
        public DashStyle IndicatorMarginBorderDashStyle
        {
            get
            {
                return this.indicatorMarginBorderDashStyle;
            }
            set
            {
                if (this.indicatorMarginBorderDashStyle == value) 
                    return;
                
                this.indicatorMarginBorderDashStyle = value;
                
				OnPropertyChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resets the value of the <see cref="IndicatorMarginBorderDashStyle"/> property to its default value.
        /// </summary>
        public virtual void ResetIndicatorMarginBorderDashStyle()
        {
            this.IndicatorMarginBorderDashStyle = DashStyle.Custom;
        }

        /// <summary>
        /// Determines whether the <see cref="IndicatorMarginBorderDashStyle"/> property should be persisted.
        /// </summary>
        public virtual bool ShouldSerializeIndicatorMarginBorderDashStyle()
        {
            return (this.IndicatorMarginBorderDashStyle != DashStyle.Custom);
        }

        /// <summary>
        /// Gets the <see cref="BackgroundFill"/> for the line number margin background.
        /// </summary>
        /// <value>The <see cref="BackgroundFill"/> for the line number margin background. The default is solid <see cref="SystemColors.Window"/>.</value>
        /// <exception cref="ArgumentNullException">The property is being set to <see langword="null"/>.</exception>
        [Category("Appearance"), Description("The BackgroundFill for the line number margin.")]
        public QuaneniaSoftware.Drawing.BackgroundFill LineNumberMarginBackgroundFill
        {
            get
            {
                return this.lineNumberMarginBackgroundFill;
            }
            set
            {
                if (value == null) 
                    throw new ArgumentNullException();
                if (this.lineNumberMarginBackgroundFill == value) 
                    return;
                if (this.lineNumberMarginBackgroundFill != null) 
                    this.lineNumberMarginBackgroundFill.PropertyChanged -= new EventHandler(this.NotifyPropertyChanged);

                this.lineNumberMarginBackgroundFill = value;

                if (this.lineNumberMarginBackgroundFill != null) 
                    this.lineNumberMarginBackgroundFill.PropertyChanged += new EventHandler(this.NotifyPropertyChanged);

                OnPropertyChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resets the value of the <see cref="LineNumberMarginBackgroundFill"/> property to its default value.
        /// </summary>
        public virtual void ResetLineNumberMarginBackgroundFill()
        {
            this.LineNumberMarginBackgroundFill = new SolidColorBackgroundFill(SystemColors.Window);
        }

        /// <summary>
        /// Determines whether the <see cref="LineNumberMarginBackgroundFill"/> property should be persisted.
        /// </summary>
        public virtual bool ShouldSerializeLineNumberMarginBackgroundFill()
        {
            return ((this.LineNumberMarginBackgroundFill == null) || (!this.LineNumberMarginBackgroundFill.Equals(new SolidColorBackgroundFill(SystemColors.Window))));
        }

        /// <summary>
        /// Gets the <see cref="Color"/> to use when drawing the border of the line number margin.
        /// </summary>
        /// <value>The <see cref="Color"/> to use when drawing the border of the line number margin. The default is <see cref="Color.Teal"/>.</value>
        [Category("Appearance"), Description("The Color to use when drawing the border of the line number margin.")]
        public Color LineNumberMarginBorderColor
        {
            get
            {
                return this.lineNumberMarginBorderColor;
            }
            set
            {
                if (this.lineNumberMarginBorderColor == value) 
                    return;
                
                this.lineNumberMarginBorderColor = value;

                OnPropertyChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resets the value of the <see cref="LineNumberMarginBorderColor"/> property to its default value.
        /// </summary>
        public virtual void ResetLineNumberMarginBorderColor()
        {
            this.LineNumberMarginBorderColor = Color.Teal;
        }

        /// <summary>
        /// Determines whether the <see cref="LineNumberMarginBorderColor"/> property should be persisted.
        /// </summary>
        public virtual bool ShouldSerializeLineNumberMarginBorderColor()
        {
            return (this.LineNumberMarginBorderColor != Color.Teal);
        }

        /// <summary>
        /// Gets the <see cref="DashStyle"/> to use when drawing the border of the line number margin.
        /// </summary>
        /// <value>The <see cref="DashStyle"/> to use when drawing the border of the line number margin. The default is the value <see cref="DashStyle.Dot"/>.</value>
        [Category("Appearance"), Description("The DashStyle to use when drawing the border of the line number margin.")]
        public DashStyle LineNumberMarginBorderDashStyle
        {
            get
            {
                return this.lineNumberMarginBorderDashStyle;
            }
            set
            {
                if (this.lineNumberMarginBorderDashStyle == value) 
                    return;
                
                this.lineNumberMarginBorderDashStyle = value;

                OnPropertyChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resets the value of the <see cref="LineNumberMarginBorderDashStyle"/> property to its default value.
        /// </summary>
        public virtual void ResetLineNumberMarginBorderDashStyle()
        {
            this.LineNumberMarginBorderDashStyle = DashStyle.Dot;
        }

        /// <summary>
        /// Determines whether the <see cref="LineNumberMarginBorderDashStyle"/> property should be persisted.
        /// </summary>
        public virtual bool ShouldSerializeLineNumberMarginBorderDashStyle()
        {
            return (this.LineNumberMarginBorderDashStyle != DashStyle.Dot);
        }

        /// <summary>
        /// Gets the <see cref="BackgroundFill"/> for the line number margin background when the control is disabled.
        /// </summary>
        /// <value>The <see cref="BackgroundFill"/> for the line number margin background when the control is disabled.  The default is solid <see cref="SystemColors.Control"/>.</value>
        /// <exception cref="ArgumentNullException">The property is being set to <see langword="null"/>.</exception>
        [Category("Appearance"), Description("The BackgroundFill for the line number margin when the control is disabled..")]
        public QuaneniaSoftware.Drawing.BackgroundFill LineNumberMarginDisabledBackgroundFill
        {
            get
            {
                return this.lineNumberMarginDisabledBackgroundFill;
            }
            set
            {
                if (value == null) 
                    throw new ArgumentNullException();
                if (this.lineNumberMarginDisabledBackgroundFill == value) 
                    return;
                if (this.lineNumberMarginDisabledBackgroundFill != null) 
                    this.lineNumberMarginDisabledBackgroundFill.PropertyChanged -= new EventHandler(this.NotifyPropertyChanged);

                this.lineNumberMarginDisabledBackgroundFill = value;

                if (this.lineNumberMarginDisabledBackgroundFill != null) 
                    this.lineNumberMarginDisabledBackgroundFill.PropertyChanged += new EventHandler(this.NotifyPropertyChanged);

                OnPropertyChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resets the value of the <see cref="LineNumberMarginDisabledBackgroundFill"/> property to its default value.
        /// </summary>
        public virtual void ResetLineNumberMarginDisabledBackgroundFill()
        {
            this.LineNumberMarginDisabledBackgroundFill = new SolidColorBackgroundFill(SystemColors.Control);
        }

        /// <summary>
        /// Determines whether the <see cref="LineNumberMarginDisabledBackgroundFill"/> property should be persisted.
        /// </summary>
        public virtual bool ShouldSerializeLineNumberMarginDisabledBackgroundFill()
        {
            return ((this.LineNumberMarginDisabledBackgroundFill == null) || (!this.LineNumberMarginDisabledBackgroundFill.Equals(new SolidColorBackgroundFill(SystemColors.Control))));
        }

        /// <summary>
        /// Gets the <see cref="Color"/> to use when drawing text in the line number margin.
        /// </summary>
        /// <value>The <see cref="Color"/> to use when drawing text in the line number margin. The default is <see cref="Color.Teal"/>.</value>
        [Category("Appearance"), Description("The Color to use when drawing text in the line number margin.")]
        public Color LineNumberMarginForeColor
        {
            get
            {
                return this.lineNumberMarginForeColor;
            }
            set
            {
                if (this.lineNumberMarginForeColor == value) 
                    return;
                
                this.lineNumberMarginForeColor = value;

                OnPropertyChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resets the value of the <see cref="LineNumberMarginForeColor"/> property to its default value.
        /// </summary>
        public virtual void ResetLineNumberMarginForeColor()
        {
            this.LineNumberMarginForeColor = Color.Teal;
        }

        /// <summary>
        /// Determines whether the <see cref="LineNumberMarginForeColor"/> property should be persisted.
        /// </summary>
        public virtual bool ShouldSerializeLineNumberMarginForeColor()
        {
            return (this.LineNumberMarginForeColor != Color.Teal);
        }

        /// <summary>
        /// Gets the alignment of text in the line number margin.
        /// </summary>
        /// <value>A <see cref="StringAlignment"/> value that indicates the alignment of text in the line number margin.</value>
        /// <remarks>The default is the value <see cref="StringAlignment.Far"/> which indicates that text is aligned with the end of the line number margin.</remarks>
        [Category("Appearance"), Description("The alignment of text in the line number margin.")]
        public StringAlignment LineNumberMarginTextAlignment
        {
            get
            {
                return this.lineNumberMarginTextAlignment;
            }
            set
            {
                if (this.lineNumberMarginTextAlignment == value) 
                    return;
                
                this.lineNumberMarginTextAlignment = value;

                OnPropertyChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resets the value of the <see cref="LineNumberMarginTextAlignment"/> property to its default value.
        /// </summary>
        public virtual void ResetLineNumberMarginTextAlignment()
        {
			this.LineNumberMarginTextAlignment = StringAlignment.Far;
        }

        /// <summary>
        /// Determines whether the <see cref="LineNumberMarginTextAlignment"/> property should be persisted.
        /// </summary>
        public virtual bool ShouldSerializeLineNumberMarginTextAlignment()
        {
            return (this.LineNumberMarginTextAlignment != StringAlignment.Far);
        }

        /// <summary>
        /// Calculates the width of the line number margin required to display the line numbers in the current document without being cut off.
        /// </summary>
        /// <param name="g">The <see cref="Graphics"/> object that can be used to help calculate the width.</param>
        /// <param name="syntaxEditor">The <see cref="SyntaxEditor"/> being rendered.</param>
        /// <remarks>
        /// Store the return value for the general case and avoid recalculating it; however this must be recalculated after a document is opened or when the calculation of width may change.
        /// </remarks>
        public override int MeasureLineNumberMarginWidth(Graphics g, SyntaxEditor syntaxEditor)
        {
            // Measuring uses the same string format as drawing, so the measured width matches the
            // drawn text.
            StringFormat stringFormat = DrawingHelper.GetStringFormat(this.lineNumberMarginTextAlignment, StringAlignment.Center, StringTrimming.None, false, false);
            int result = 0;
            if ((g != null) && (syntaxEditor.Document != null) && (syntaxEditor.Document.Lines != null))
                result = (int)g.MeasureString(new string('9', (syntaxEditor.Document.AutoLineNumberingBase + syntaxEditor.Document.Lines.Count - 1).ToString().Length), syntaxEditor.LineNumberMarginFont, int.MaxValue, stringFormat).Width + 5;
            stringFormat.Dispose();
            return result;
        }

        /// <summary>
        /// Resets all values to their defaults.
        /// </summary>
        /// <param name="force">
        /// If <see langword="true"/>, forcibly resets all properties to their defaults. 
        /// If <see langword="false"/> uses <c>ShouldSerialize</c> methods to determine which properties have changed and only resets those.  
        /// </param>
        protected override void ResetAll(bool force)
        {
            // When force is false, only properties already equal to their defaults are reset. This
            // rebuilds system color values, for example after the system colors change, and leaves
            // values the user set unchanged.
            base.ResetAll(force);

            if ((force) || (!ShouldSerializeBorder()))
                ResetBorder();
            if ((force) || (!ShouldSerializeIndicatorMarginBackgroundFill()))
                ResetIndicatorMarginBackgroundFill();
            if ((force) || (!ShouldSerializeIndicatorMarginBorderColor()))
                ResetIndicatorMarginBorderColor();
            if ((force) || (!ShouldSerializeIndicatorMarginBorderDashStyle()))
                ResetIndicatorMarginBorderDashStyle();
            if ((force) || (!ShouldSerializeLineNumberMarginBackgroundFill()))
                ResetLineNumberMarginBackgroundFill();
            if ((force) || (!ShouldSerializeLineNumberMarginBorderColor()))
                ResetLineNumberMarginBorderColor();
            if ((force) || (!ShouldSerializeLineNumberMarginBorderDashStyle()))
                ResetLineNumberMarginBorderDashStyle();
            if ((force) || (!ShouldSerializeLineNumberMarginDisabledBackgroundFill()))
                ResetLineNumberMarginDisabledBackgroundFill();
            if ((force) || (!ShouldSerializeLineNumberMarginForeColor()))
                ResetLineNumberMarginForeColor();
            if ((force) || (!ShouldSerializeLineNumberMarginTextAlignment()))
                ResetLineNumberMarginTextAlignment();
            if ((force) || (!ShouldSerializeScrollBarBlockBackgroundFill()))
                ResetScrollBarBlockBackgroundFill();
            if ((force) || (!ShouldSerializeSelectionMarginBackgroundFill()))
                ResetSelectionMarginBackgroundFill();
            if ((force) || (!ShouldSerializeSelectionMarginBorderColor()))
                ResetSelectionMarginBorderColor();
            if ((force) || (!ShouldSerializeSelectionMarginBorderDashStyle()))
                ResetSelectionMarginBorderDashStyle();
            if ((force) || (!ShouldSerializeSelectionMarginDisabledBackgroundFill()))
                ResetSelectionMarginDisabledBackgroundFill();
            if ((force) || (!ShouldSerializeSplitterBackgroundFill()))
                ResetSplitterBackgroundFill();
            if ((force) || (!ShouldSerializeTextAreaBackgroundFill()))
                ResetTextAreaBackgroundFill();
            if ((force) || (!ShouldSerializeTextAreaDisabledBackgroundFill()))
                ResetTextAreaDisabledBackgroundFill();
            if ((force) || (!ShouldSerializeUserMarginBackgroundFill()))
                ResetUserMarginBackgroundFill();
            if ((force) || (!ShouldSerializeUserMarginBorderColor()))
                ResetUserMarginBorderColor();
            if ((force) || (!ShouldSerializeUserMarginBorderDashStyle()))
                ResetUserMarginBorderDashStyle();
            if ((force) || (!ShouldSerializeUserMarginDisabledBackgroundFill()))
                ResetUserMarginDisabledBackgroundFill();
            if ((force) || (!ShouldSerializeUserMarginForeColor()))
                ResetUserMarginForeColor();
            if ((force) || (!ShouldSerializeUserMarginTextAlignment()))
                ResetUserMarginTextAlignment();
            if ((force) || (!ShouldSerializeWordWrapMarginBackgroundFill()))
                ResetWordWrapMarginBackgroundFill();
            if ((force) || (!ShouldSerializeWordWrapMarginBorderColor()))
                ResetWordWrapMarginBorderColor();
            if ((force) || (!ShouldSerializeWordWrapMarginBorderDashStyle()))
                ResetWordWrapMarginBorderDashStyle();
        }

        /// <summary>
        /// Gets the <see cref="BackgroundFill"/> for the scrollbar block.
        /// </summary>
        /// <value>The <see cref="BackgroundFill"/> for the scrollbar block. The default is an a solid <see cref="Color"/> of <see cref="SystemColors.Control"/>.</value>
        /// <exception cref="ArgumentNullException">The property is being set to <see langword="null"/>.</exception>
        [Category("Appearance"), Description("The BackgroundFill for the scrollbar block.")]
        public QuaneniaSoftware.Drawing.BackgroundFill ScrollBarBlockBackgroundFill
        {
            get
            {
                return this.scrollBarBlockBackgroundFill;
            }
            set
            {
                if (value == null) 
                    throw new ArgumentNullException();
                if (this.scrollBarBlockBackgroundFill == value) 
                    return;
                if (this.scrollBarBlockBackgroundFill != null) 
                    this.scrollBarBlockBackgroundFill.PropertyChanged -= new EventHandler(this.NotifyPropertyChanged);

                this.scrollBarBlockBackgroundFill = value;

                if (this.scrollBarBlockBackgroundFill != null) 
                    this.scrollBarBlockBackgroundFill.PropertyChanged += new EventHandler(this.NotifyPropertyChanged);

                OnPropertyChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resets the value of the <see cref="ScrollBarBlockBackgroundFill"/> property to its default value.
        /// </summary>
        public virtual void ResetScrollBarBlockBackgroundFill()
        {
            this.ScrollBarBlockBackgroundFill = new SolidColorBackgroundFill(SystemColors.Control);
        }

        /// <summary>
        /// Determines whether the <see cref="ScrollBarBlockBackgroundFill"/> property should be persisted.
        /// </summary>
        public virtual bool ShouldSerializeScrollBarBlockBackgroundFill()
        {
            return ((this.ScrollBarBlockBackgroundFill == null) || (!this.ScrollBarBlockBackgroundFill.Equals(new SolidColorBackgroundFill(SystemColors.Control))));
        }

        /// <summary>
        /// Gets the <see cref="BackgroundFill"/> for the selection margin background.
        /// </summary>
        /// <value>The <see cref="BackgroundFill"/> for the selection margin background.  The default is an solid <see cref="Color"/> of <see cref="SystemColors.Window"/>.</value>
        /// <exception cref="ArgumentNullException">The property is being set to <see langword="null"/>.</exception>
        [Category("Appearance"), Description("The BackgroundFill for the selection margin.")]
        public QuaneniaSoftware.Drawing.BackgroundFill SelectionMarginBackgroundFill
        {
            get
            {
                return this.selectionMarginBackgroundFill;
            }
            set
            {
                if (value == null) 
                    throw new ArgumentNullException();
                if (this.selectionMarginBackgroundFill == value) 
                    return;
                if (this.selectionMarginBackgroundFill != null) 
                    this.selectionMarginBackgroundFill.PropertyChanged -= new EventHandler(this.NotifyPropertyChanged);

                this.selectionMarginBackgroundFill = value;

                if (this.selectionMarginBackgroundFill != null) 
                    this.selectionMarginBackgroundFill.PropertyChanged += new EventHandler(this.NotifyPropertyChanged);

                OnPropertyChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resets the value of the <see cref="SelectionMarginBackgroundFill"/> property to its default value.
        /// </summary>
        public virtual void ResetSelectionMarginBackgroundFill()
        {
            this.SelectionMarginBackgroundFill = new SolidColorBackgroundFill(SystemColors.Window);
        }

        /// <summary>
        /// Determines whether the <see cref="SelectionMarginBackgroundFill"/> property should be persisted.
        /// </summary>
        public virtual bool ShouldSerializeSelectionMarginBackgroundFill()
        {
            return ((this.SelectionMarginBackgroundFill == null) || (!this.SelectionMarginBackgroundFill.Equals(new SolidColorBackgroundFill(SystemColors.Window))));
        }

        /// <summary>
        /// Gets the <see cref="Color"/> to use when drawing the border of the selection margin.
        /// </summary>
        /// <value>The <see cref="Color"/> to use when drawing the border of the selection margin. The default is <see cref="SystemColors.Window"/>.</value>
        [Category("Appearance"), Description("The Color to use when drawing the border of the selection margin.")]
        public Color SelectionMarginBorderColor
        {
            get
            {
                return this.selectionMarginBorderColor;
            }
            set
            {
                if (this.selectionMarginBorderColor == value) 
                    return;
                
                this.selectionMarginBorderColor = value;

                OnPropertyChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resets the value of the <see cref="SelectionMarginBorderColor"/> property to its default value.
        /// </summary>
        public virtual void ResetSelectionMarginBorderColor()
        {
            this.SelectionMarginBorderColor = SystemColors.Window;
        }

        /// <summary>
        /// Determines whether the <see cref="SelectionMarginBorderColor"/> property should be persisted.
        /// </summary>
        public virtual bool ShouldSerializeSelectionMarginBorderColor()
        {
            return (this.SelectionMarginBorderColor != SystemColors.Window);
        }

        /// <summary>
        /// Gets the <see cref="DashStyle"/> to use when drawing the border of the selection margin.
        /// </summary>
        /// <value>The <see cref="DashStyle"/> to use when drawing the border of the selection margin. The default is the value <see cref="DashStyle.Custom"/>, which draws no border.</value>
        [Category("Appearance"), Description("The DashStyle to use when drawing the border of the selection margin.")]
        public DashStyle SelectionMarginBorderDashStyle
        {
            get
            {
                return this.selectionMarginBorderDashStyle;
            }
            set
            {
                if (this.selectionMarginBorderDashStyle == value) 
                    return;
                
                this.selectionMarginBorderDashStyle = value;

                OnPropertyChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resets the value of the <see cref="SelectionMarginBorderDashStyle"/> property to its default value.
        /// </summary>
        public virtual void ResetSelectionMarginBorderDashStyle()
        {
            this.SelectionMarginBorderDashStyle = DashStyle.Custom;
        }

        /// <summary>
        /// Determines whether the <see cref="SelectionMarginBorderDashStyle"/> property should be persisted.
        /// </summary>
        public virtual bool ShouldSerializeSelectionMarginBorderDashStyle()
        {
            return (this.SelectionMarginBorderDashStyle != DashStyle.Custom);
        }

        /// <summary>
        /// Gets the <see cref="BackgroundFill"/> for the selection margin background when the control is disabled.
        /// </summary>
        /// <value>The <see cref="BackgroundFill"/> for the selection margin background when the control is disabled. The default is an solid <see cref="SystemColors.Control"/>.</value>
        /// <exception cref="ArgumentNullException">The property is being set to <see langword="null"/>.</exception>
        [Category("Appearance"), Description("The BackgroundFill for the selection margin.")]
        public QuaneniaSoftware.Drawing.BackgroundFill SelectionMarginDisabledBackgroundFill
        {
            get
            {
                return this.selectionMarginDisabledBackgroundFill;
            }
            set
            {
                if (value == null) 
                    throw new ArgumentNullException();
                if (this.selectionMarginDisabledBackgroundFill == value) 
                    return;
                if (this.selectionMarginDisabledBackgroundFill != null) 
                    this.selectionMarginDisabledBackgroundFill.PropertyChanged -= new EventHandler(this.NotifyPropertyChanged);

                this.selectionMarginDisabledBackgroundFill = value;

                if (this.selectionMarginDisabledBackgroundFill != null) 
                    this.selectionMarginDisabledBackgroundFill.PropertyChanged += new EventHandler(this.NotifyPropertyChanged);

                OnPropertyChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resets the value of the <see cref="SelectionMarginDisabledBackgroundFill"/> property to its default value.
        /// </summary>
        public virtual void ResetSelectionMarginDisabledBackgroundFill()
        {
            this.SelectionMarginDisabledBackgroundFill = new SolidColorBackgroundFill(SystemColors.Control);
        }

        /// <summary>
        /// Determines whether the <see cref="SelectionMarginDisabledBackgroundFill"/> property should be persisted.
        /// </summary>
        public virtual bool ShouldSerializeSelectionMarginDisabledBackgroundFill()
        {
            return ((this.SelectionMarginDisabledBackgroundFill == null) || (!this.SelectionMarginDisabledBackgroundFill.Equals(new SolidColorBackgroundFill(SystemColors.Control))));
        }

        /// <summary>
        /// Gets the <see cref="BackgroundFill"/> for the splitter in a split view.
        /// </summary>
        /// <value>The <see cref="BackgroundFill"/> for the splitter in a split view. The default is an solid <see cref="Color"/> of <see cref="SystemColors.Control"/>.</value>
        /// <exception cref="ArgumentNullException">The property is being set to <see langword="null"/>.</exception>
        [Category("Appearance"), Description("The BackgroundFill for a BarDockArea control.")]
        public QuaneniaSoftware.Drawing.BackgroundFill SplitterBackgroundFill
        {
            get
            {
                return this.splitterBackgroundFill;
            }
            set
            {
                if (value == null) 
                    throw new ArgumentNullException();
                if (this.splitterBackgroundFill == value) 
                    return;
                if (this.splitterBackgroundFill != null) 
                    this.splitterBackgroundFill.PropertyChanged -= new EventHandler(this.NotifyPropertyChanged);

                this.splitterBackgroundFill = value;

                if (this.splitterBackgroundFill != null) 
                    this.splitterBackgroundFill.PropertyChanged += new EventHandler(this.NotifyPropertyChanged);

                OnPropertyChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resets the value of the <see cref="SplitterBackgroundFill"/> property to its default value.
        /// </summary>
        public virtual void ResetSplitterBackgroundFill()
        {
            this.SplitterBackgroundFill = new SolidColorBackgroundFill(SystemColors.Control);
        }

        /// <summary>
        /// Determines whether the <see cref="SplitterBackgroundFill"/> property should be persisted.
        /// </summary>
        public virtual bool ShouldSerializeSplitterBackgroundFill()
        {
            return ((this.SplitterBackgroundFill == null) || (!this.SplitterBackgroundFill.Equals(new SolidColorBackgroundFill(SystemColors.Control))));
        }

        /// <summary>
        /// Gets the default background color for the text area.
        /// </summary>
        /// <value>A <see cref="Color"/> value that indicates the default background color for the text area.</value>
        public override Color TextAreaBackColor
        {
            get
            {
                // A single back color is only reported for solid fills. Gradients and other fills
                // give Color.Empty.
                if (this.textAreaBackgroundFill is SolidColorBackgroundFill)
                    return ((SolidColorBackgroundFill)this.textAreaBackgroundFill).Color;

                return Color.Empty;
            }
        }

        /// <summary>
        /// Gets the <see cref="BackgroundFill"/> for the text area.
        /// </summary>
        /// <value>The <see cref="BackgroundFill"/> for the text area.  The default is an solid <see cref="Color"/> of <see cref="SystemColors.Window"/>.</value>
		/// <exception cref="ArgumentNullException">The property is being set to <see langword="null"/>.</exception>
        [Category("Appearance"), Description("The BackgroundFill for the text area.")]
        public QuaneniaSoftware.Drawing.BackgroundFill TextAreaBackgroundFill
        {
            get
            {
                return this.textAreaBackgroundFill;
            }
            set
            {
                if (value == null) 
                    throw new ArgumentNullException();
                if (this.textAreaBackgroundFill == value) 
                    return;
                if (this.textAreaBackgroundFill != null) 
                    this.textAreaBackgroundFill.PropertyChanged -= new EventHandler(this.NotifyPropertyChanged);

                this.textAreaBackgroundFill = value;

                if (this.textAreaBackgroundFill != null) 
                    this.textAreaBackgroundFill.PropertyChanged += new EventHandler(this.NotifyPropertyChanged);

                OnPropertyChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resets the value of the <see cref="TextAreaBackgroundFill"/> property to its default value.
        /// </summary>
        public virtual void ResetTextAreaBackgroundFill()
        {
            this.TextAreaBackgroundFill = new SolidColorBackgroundFill(SystemColors.Window);
        }

        /// <summary>
        /// Determines whether the <see cref="TextAreaBackgroundFill"/> property should be persisted.
        /// </summary>
        public virtual bool ShouldSerializeTextAreaBackgroundFill()
        {
            return ((this.TextAreaBackgroundFill == null) || (!this.TextAreaBackgroundFill.Equals(new SolidColorBackgroundFill(SystemColors.Window))));
        }

        /// <summary>
        /// Gets the <see cref="BackgroundFill"/> for the text area when the control is disabled.
        /// </summary>
        /// <value>The <see cref="BackgroundFill"/> for the text area when the control is disabled.  The default is an solid <see cref="Color"/> of <see cref="SystemColors.Control"/>.</value>
        /// <exception cref="ArgumentNullException">The property is being set to <see langword="null"/>.</exception>
        [Category("Appearance"), Description("The BackgroundFill for the text area when the control is disabled.")]
        public QuaneniaSoftware.Drawing.BackgroundFill TextAreaDisabledBackgroundFill
        {
            get
            {
                return this.textAreaDisabledBackgroundFill;
            }
            set
            {
                if (value == null) 
                    throw new ArgumentNullException();
                if (this.textAreaDisabledBackgroundFill == value) 
                    return;
                if (this.textAreaDisabledBackgroundFill != null) 
                    this.textAreaDisabledBackgroundFill.PropertyChanged -= new EventHandler(this.NotifyPropertyChanged);

                this.textAreaDisabledBackgroundFill = value;

                if (this.textAreaDisabledBackgroundFill != null) 
                    this.textAreaDisabledBackgroundFill.PropertyChanged += new EventHandler(this.NotifyPropertyChanged);

                OnPropertyChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resets the value of the <see cref="TextAreaDisabledBackgroundFill"/> property to its default value.
        /// </summary>
        public virtual void ResetTextAreaDisabledBackgroundFill()
        {
            this.TextAreaDisabledBackgroundFill = new SolidColorBackgroundFill(SystemColors.Control);
        }

        /// <summary>
        /// Determines whether the <see cref="TextAreaDisabledBackgroundFill"/> property should be persisted.
        /// </summary>
        public virtual bool ShouldSerializeTextAreaDisabledBackgroundFill()
        {
            return ((this.TextAreaDisabledBackgroundFill == null) || (!this.TextAreaDisabledBackgroundFill.Equals(new SolidColorBackgroundFill(SystemColors.Control))));
        }

        /// <summary>
        /// Gets the <see cref="BackgroundFill"/> for the user margin background.
        /// </summary>
        /// <value>The <see cref="BackgroundFill"/> for the user margin background.  The default is an solid <see cref="Color"/> of <see cref="SystemColors.Window"/>.</value>
        /// <exception cref="ArgumentNullException">The property is being set to <see langword="null"/>.</exception>
        [Category("Appearance"), Description("The BackgroundFill for the user margin.")]
        public QuaneniaSoftware.Drawing.BackgroundFill UserMarginBackgroundFill
        {
            get
            {
                return this.userMarginBackgroundFill;
            }
            set
            {
                if (value == null) 
                    throw new ArgumentNullException();
                if (this.userMarginBackgroundFill == value) 
                    return;
                if (this.userMarginBackgroundFill != null) 
                    this.userMarginBackgroundFill.PropertyChanged -= new EventHandler(this.NotifyPropertyChanged);

                this.userMarginBackgroundFill = value;

                if (this.userMarginBackgroundFill != null) 
                    this.userMarginBackgroundFill.PropertyChanged += new EventHandler(this.NotifyPropertyChanged);

                OnPropertyChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resets the value of the <see cref="UserMarginBackgroundFill"/> property to its default value.
        /// </summary>
        public virtual void ResetUserMarginBackgroundFill()
        {
            this.UserMarginBackgroundFill = new SolidColorBackgroundFill(SystemColors.Window);
        }

        /// <summary>
        /// Determines whether the <see cref="UserMarginBackgroundFill"/> property should be persisted.
        /// </summary>
        public virtual bool ShouldSerializeUserMarginBackgroundFill()
        {
            return ((this.UserMarginBackgroundFill == null) || (!this.UserMarginBackgroundFill.Equals(new SolidColorBackgroundFill(SystemColors.Window))));
        }

        /// <summary>
        /// Gets the <see cref="Color"/> to use when drawing the border of the user margin.
        /// </summary>
        /// <value>The <see cref="Color"/> to use when drawing the border of the user margin. The default is <see cref="SystemColors.Control"/>.</value>
        [Category("Appearance"), Description("The Color to use when drawing the border of the user margin.")]
        public Color UserMarginBorderColor
        {
            get
            {
                return this.userMarginBorderColor;
            }
            set
            {
                if (this.userMarginBorderColor == value) 
                    return;
                
                this.userMarginBorderColor = value;

                OnPropertyChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resets the value of the <see cref="UserMarginBorderColor"/> property to its default value.
        /// </summary>
        public virtual void ResetUserMarginBorderColor()
        {
            this.UserMarginBorderColor = SystemColors.Control;
        }

        /// <summary>
        /// Determines whether the <see cref="UserMarginBorderColor"/> property should be persisted.
        /// </summary>
        public virtual bool ShouldSerializeUserMarginBorderColor()
        {
            return (this.UserMarginBorderColor != SystemColors.Control);
        }

        /// <summary>
        /// Gets the <see cref="DashStyle"/> to use when drawing the border of the user margin.
        /// </summary>
        /// <value>The <see cref="DashStyle"/> to use when drawing the border of the user margin. The default is the value <see cref="DashStyle.Solid"/>.</value>
        [Category("Appearance"), Description("The DashStyle to use when drawing the border of the user margin.")]
        public DashStyle UserMarginBorderDashStyle
        {
            get
            {
                return this.userMarginBorderDashStyle;
            }
            set
            {
                if (this.userMarginBorderDashStyle == value) 
                    return;
                
                this.userMarginBorderDashStyle = value;

                OnPropertyChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resets the value of the <see cref="UserMarginBorderDashStyle"/> property to its default value.
        /// </summary>
        public virtual void ResetUserMarginBorderDashStyle()
        {
            this.UserMarginBorderDashStyle = DashStyle.Solid;
        }

        /// <summary>
        /// Determines whether the <see cref="UserMarginBorderDashStyle"/> property should be persisted.
        /// </summary>
        public virtual bool ShouldSerializeUserMarginBorderDashStyle()
        {
            return (this.UserMarginBorderDashStyle != DashStyle.Solid);
        }

        /// <summary>
        /// Gets the <see cref="BackgroundFill"/> for the user margin background when the control is disabled.
        /// </summary>
        /// <value>The <see cref="BackgroundFill"/> for the user margin background when the control is disabled.  The default is an solid <see cref="Color"/> of <see cref="SystemColors.Control"/>.</value>
        /// <exception cref="ArgumentNullException">The property is being set to <see langword="null"/>.</exception>
        [Category("Appearance"), Description("The BackgroundFill for the user margin when the control is disabled..")]
        public QuaneniaSoftware.Drawing.BackgroundFill UserMarginDisabledBackgroundFill
        {
            get
            {
                return this.userMarginDisabledBackgroundFill;
            }
            set
            {
                if (value == null) 
                    throw new ArgumentNullException();
                if (this.userMarginDisabledBackgroundFill == value) 
                    return;
                if (this.userMarginDisabledBackgroundFill != null) 
                    this.userMarginDisabledBackgroundFill.PropertyChanged -= new EventHandler(this.NotifyPropertyChanged);

                this.userMarginDisabledBackgroundFill = value;

                if (this.userMarginDisabledBackgroundFill != null) 
                    this.userMarginDisabledBackgroundFill.PropertyChanged += new EventHandler(this.NotifyPropertyChanged);

                OnPropertyChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resets the value of the <see cref="UserMarginDisabledBackgroundFill"/> property to its default value.
        /// </summary>
        public virtual void ResetUserMarginDisabledBackgroundFill()
        {
            this.UserMarginDisabledBackgroundFill = new SolidColorBackgroundFill(SystemColors.Control);
        }

        /// <summary>
        /// Determines whether the <see cref="UserMarginDisabledBackgroundFill"/> property should be persisted.
        /// </summary>
        public virtual bool ShouldSerializeUserMarginDisabledBackgroundFill()
        {
            return ((this.UserMarginDisabledBackgroundFill == null) || (!this.UserMarginDisabledBackgroundFill.Equals(new SolidColorBackgroundFill(SystemColors.Control))));
        }

        /// <summary>
        /// Gets the <see cref="Color"/> to use when drawing text in the user margin.
        /// </summary>
        /// <value>The <see cref="Color"/> to use when drawing text in the user margin. The default is <see cref="Color.DimGray"/>.</value>
        [Category("Appearance"), Description("The Color to use when drawing text in the user margin.")]
        public Color UserMarginForeColor
        {
            get
            {
                return this.userMarginForeColor;
            }
            set
            {
                if (this.userMarginForeColor == value) 
                    return;
                
                this.userMarginForeColor = value;

                OnPropertyChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resets the value of the <see cref="UserMarginForeColor"/> property to its default value.
        /// </summary>
        public virtual void ResetUserMarginForeColor()
        {
            this.UserMarginForeColor = Color.DimGray;
        }

        /// <summary>
        /// Determines whether the <see cref="UserMarginForeColor"/> property should be persisted.
        /// </summary>
        public virtual bool ShouldSerializeUserMarginForeColor()
        {
            return (this.UserMarginForeColor != Color.DimGray);
        }

        /// <summary>
        /// Gets the alignment of text in the user margin.
        /// </summary>
        /// <value>A <see cref="StringAlignment"/> value that indicates the alignment of text in the user margin.</value>
        /// <remarks>The default is the value <see cref="StringAlignment.Near"/> which indicates that text is aligned with the start of the user margin.</remarks>
        [Category("Appearance"), Description("The alignment of text in the user margin.")]
        public StringAlignment UserMarginTextAlignment
        {
            get
            {
                return this.userMarginTextAlignment;
            }
            set
            {
                if (this.userMarginTextAlignment == value) 
                    return;
                
                this.userMarginTextAlignment = value;

                OnPropertyChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resets the value of the <see cref="UserMarginTextAlignment"/> property to its default value.
        /// </summary>
        public virtual void ResetUserMarginTextAlignment()
        {
			this.UserMarginTextAlignment = StringAlignment.Near;
        }

        /// <summary>
        /// Determines whether the <see cref="UserMarginTextAlignment"/> property should be persisted.
        /// </summary>
        public virtual bool ShouldSerializeUserMarginTextAlignment()
        {
            return (this.UserMarginTextAlignment != StringAlignment.Near);
        }

        /// <summary>
        /// Gets the <see cref="BackgroundFill"/> for the word wrap margin background.
        /// </summary>
        /// <value>The <see cref="BackgroundFill"/> for the word wrap margin background. The default is solid <see cref="SystemColors.ControlLight"/>.</value>
        /// <exception cref="ArgumentNullException">The property is being set to <see langword="null"/>.</exception>
        [Category("Appearance"), Description("The BackgroundFill for the word wrap margin.")]
        public QuaneniaSoftware.Drawing.BackgroundFill WordWrapMarginBackgroundFill
        {
            get
            {
                return this.wordWrapMarginBackgroundFill;
            }
            set
            {
                if (value == null) 
                    throw new ArgumentNullException();
                if (this.wordWrapMarginBackgroundFill == value) 
                    return;
                if (this.wordWrapMarginBackgroundFill != null) 
                    this.wordWrapMarginBackgroundFill.PropertyChanged -= new EventHandler(this.NotifyPropertyChanged);

                this.wordWrapMarginBackgroundFill = value;

                if (this.wordWrapMarginBackgroundFill != null) 
                    this.wordWrapMarginBackgroundFill.PropertyChanged += new EventHandler(this.NotifyPropertyChanged);

                OnPropertyChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resets the value of the <see cref="WordWrapMarginBackgroundFill"/> property to its default value.
        /// </summary>
        public virtual void ResetWordWrapMarginBackgroundFill()
        {
            this.WordWrapMarginBackgroundFill = new SolidColorBackgroundFill(SystemColors.ControlLight);
        }

        /// <summary>
        /// Determines whether the <see cref="WordWrapMarginBackgroundFill"/> property should be persisted.
        /// </summary>
        public virtual bool ShouldSerializeWordWrapMarginBackgroundFill()
        {
            return ((this.WordWrapMarginBackgroundFill == null) || (!this.WordWrapMarginBackgroundFill.Equals(new SolidColorBackgroundFill(SystemColors.ControlLight))));
        }

        /// <summary>
        /// Gets the <see cref="Color"/> to use when drawing the border of the word wrap margin.
        /// </summary>
        /// <value>The <see cref="Color"/> to use when drawing the border of the word wrap margin. The default is <see cref="SystemColors.ControlDark"/>.</value>
        [Category("Appearance"), Description("The Color to use when drawing the border of the word wrap margin.")]
        public Color WordWrapMarginBorderColor
        {
            get
            {
                return this.wordWrapMarginBorderColor;
            }
            set
            {
                if (this.wordWrapMarginBorderColor == value) 
                    return;
                
                this.wordWrapMarginBorderColor = value;

                OnPropertyChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resets the value of the <see cref="WordWrapMarginBorderColor"/> property to its default value.
        /// </summary>
        public virtual void ResetWordWrapMarginBorderColor()
        {
            this.WordWrapMarginBorderColor = SystemColors.ControlDark;
        }

        /// <summary>
        /// Determines whether the <see cref="WordWrapMarginBorderColor"/> property should be persisted.
        /// </summary>
        public virtual bool ShouldSerializeWordWrapMarginBorderColor()
        {
            return (this.WordWrapMarginBorderColor != SystemColors.ControlDark);
        }

        /// <summary>
        /// Gets the <see cref="DashStyle"/> to use when drawing the border of the word wrap margin.
        /// </summary>
        /// <value>The <see cref="DashStyle"/> to use when drawing the border of the word wrap margin. The default is the value <see cref="DashStyle.Solid"/>.</value>
        [Category("Appearance"), Description("The DashStyle to use when drawing the border of the word wrap margin.")]
        public DashStyle WordWrapMarginBorderDashStyle
        {
            get
            {
                return this.wordWrapMarginBorderDashStyle;
            }
            set
            {
                if (this.wordWrapMarginBorderDashStyle == value) 
                    return;
                
                this.wordWrapMarginBorderDashStyle = value;

                OnPropertyChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resets the value of the <see cref="WordWrapMarginBorderDashStyle"/> property to its default value.
        /// </summary>
        public virtual void ResetWordWrapMarginBorderDashStyle()
        {
            this.WordWrapMarginBorderDashStyle = DashStyle.Solid;
        }

        /// <summary>
        /// Determines whether the <see cref="WordWrapMarginBorderDashStyle"/> property should be persisted.
        /// </summary>
        public virtual bool ShouldSerializeWordWrapMarginBorderDashStyle()
        {
            return (this.WordWrapMarginBorderDashStyle != DashStyle.Solid);
        }

    }
}
