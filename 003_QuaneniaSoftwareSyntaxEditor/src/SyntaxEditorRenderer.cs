using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using QuaneniaSoftware.ComponentModel;
using QuaneniaSoftware.Drawing;
using QuaneniaSoftware.WinUICore;
using Microsoft.Win32;

namespace QuaneniaSoftware.SyntaxEditor
{
    /// <summary>
    /// Represents the base class for a renderer used by a syntax editor control.
    /// </summary>
    [TypeConverter(typeof(GenericExpandableNullableObjectConverter))]
    public abstract class SyntaxEditorRenderer : DisposableObject, ISyntaxEditorRenderer, IScrollBarRenderer
    {
        private Color contentDividerColor;
        private DashStyle contentDividerDashStyle;
        private Color currentLineHighlightBackColor;
        private Color currentLineHighlightBorderColor;
        private bool currentLineHighlightExtendsToMargins;
        private Color indentationGuideColor;
        private Color lineModificationMarkingSavedColor;
        private Color lineModificationMarkingUnsavedColor;
        private Color outliningIndicatorBackColor;
        private Color outliningIndicatorForeColor;
        private bool resetAllPropertiesOnSystemColorChange;
        private Color selectionFocusedBackColor;
        private Color selectionFocusedBorderColor;
        private Color selectionFocusedForeColor;
        private Color selectionUnfocusedBackColor;
        private Color selectionUnfocusedBorderColor;
        private Color selectionUnfocusedForeColor;
        private Color whitespaceSpaceForeColor;
        private Color whitespaceTabForeColor;
        private Color wordWrapGlyphColor;
        
        /// <summary>
        /// Occurs after a property is changed.
        /// </summary>
        [Category("Action"), Description("Occurs after a property is changed.")]
        public event EventHandler PropertyChanged;

        /// <summary>
        /// Draws the border around a view.
        /// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The bounds.</param>
        /// <param name="view">The view.</param>
        public abstract void DrawEditorViewBorder(PaintEventArgs e, Rectangle bounds, EditorView view);

        /// <summary>
        /// Draws the background for the link.
        /// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The bounds.</param>
        /// <param name="link">The link.</param>
        public abstract void DrawEditorViewButtonLinkBackground(PaintEventArgs e, Rectangle bounds, EditorViewButtonLink link);

        /// <summary>
        /// Draws the split button at the split point.
        /// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The bounds.</param>
        /// <param name="view">The view.</param>
        /// <param name="orientation">The orientation.</param>
        public abstract void DrawEditorViewSplitButton(PaintEventArgs e, Rectangle bounds, EditorView view, Orientation orientation);

        /// <summary>
        /// Draws the background of the indicator margin.
        /// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The bounds.</param>
        /// <param name="view">The view.</param>
        public abstract void DrawIndicatorMarginBackground(PaintEventArgs e, Rectangle bounds, EditorView view);

        /// <summary>
        /// Draws a display line of the indicator margin.
		/// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The bounds.</param>
		/// <param name="view">The view.</param>
		/// <param name="documentLine">The document line.</param>
        /// <param name="displayLine">The display line.</param>
        public abstract void DrawIndicatorMarginDisplayLine(PaintEventArgs e, Rectangle bounds, EditorView view, DocumentLine documentLine, DisplayLine displayLine);

        /// <summary>
        /// Draws the background of the line number margin.
        /// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The bounds.</param>
        /// <param name="view">The view.</param>
        public abstract void DrawLineNumberMarginBackground(PaintEventArgs e, Rectangle bounds, EditorView view);

        /// <summary>
        /// Draws the display line number of the line number margin.
		/// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The bounds.</param>
		/// <param name="view">The view.</param>
		/// <param name="documentLine">The document line.</param>
        /// <param name="displayLine">The display line.</param>
        public abstract void DrawLineNumberMarginDisplayLine(PaintEventArgs e, Rectangle bounds, EditorView view, DocumentLine documentLine, DisplayLine displayLine);

		/// <summary>
		/// Draws the block background of a <see cref="QuaneniaSoftware.WinUICore.ScrollBar"/>.
		/// </summary>
		/// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
		/// <param name="bounds">The bounds.</param>
		/// <param name="view">The view.</param>
		public abstract void DrawScrollBarBlockBackground(PaintEventArgs e, Rectangle bounds, EditorView view);

        /// <summary>
        /// Draws the background of the selection margin.
        /// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The bounds.</param>
        /// <param name="view">The view.</param>
        public abstract void DrawSelectionMarginBackground(PaintEventArgs e, Rectangle bounds, EditorView view);

        /// <summary>
        /// Draws a display line of the selection margin.
		/// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The bounds.</param>
		/// <param name="view">The view.</param>
		/// <param name="documentLine">The document line.</param>
        /// <param name="displayLine">The display line.</param>
        public abstract void DrawSelectionMarginDisplayLine(PaintEventArgs e, Rectangle bounds, EditorView view, DocumentLine documentLine, DisplayLine displayLine);

        /// <summary>
        /// Draws a horizontal or vertical splitter.
        /// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The bounds.</param>
        /// <param name="syntaxEditor">The parent <see cref="SyntaxEditor"/>.</param>
        /// <param name="orientation">The orientation of the splitter.</param>
        public abstract void DrawSplitter(PaintEventArgs e, Rectangle bounds, SyntaxEditor syntaxEditor, Orientation orientation);

        /// <summary>
        /// Draws the background of the text area.
        /// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The bounds.</param>
        /// <param name="view">The view.</param>
        public abstract void DrawTextAreaBackground(PaintEventArgs e, Rectangle bounds, EditorView view);

        /// <summary>
        /// Draws the background of the user margin.
        /// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The bounds.</param>
        /// <param name="view">The view.</param>
        public abstract void DrawUserMarginBackground(PaintEventArgs e, Rectangle bounds, EditorView view);

        /// <summary>
        /// Draws a display line in a user margin.
        /// </summary>
        /// <param name="e">A <see cref="UserMarginPaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The bounds.</param>
        /// <param name="view">The view.</param>
        /// <param name="documentLine">The document line.</param>
        /// <param name="displayLine">The display line.</param>
        public abstract void DrawUserMarginDisplayLine(UserMarginPaintEventArgs e, Rectangle bounds, EditorView view, DocumentLine documentLine, DisplayLine displayLine);

        /// <summary>
        /// Draws the background of the word wrap margin.
        /// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The bounds.</param>
        /// <param name="view">The view.</param>
        public abstract void DrawWordWrapMarginBackground(PaintEventArgs e, Rectangle bounds, EditorView view);

        /// <summary>
        /// Returns the width of the editor view's border.
        /// </summary>
        /// <returns>The width of the editor view's border.</returns>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public abstract int EditorViewBorderWidth { get; }

        /// <summary>
        /// Returns the width of the line number margin in pixels.
        /// </summary>
        /// <param name="g">A <see cref="Graphics"/> used to measure the string.</param>
        /// <param name="syntaxEditor">The parent <see cref="SyntaxEditor"/>.</param>
        /// <returns>The width of the line number margin in pixels.</returns>
        public abstract int MeasureLineNumberMarginWidth(Graphics g, SyntaxEditor syntaxEditor);

        /// <summary>
        /// Returns the main back color of the text area.
        /// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public abstract Color TextAreaBackColor { get; }

        /// <summary>
        /// Returns or sets the Color to use when drawing the background of whitespace space characters.
        /// </summary>
        public virtual Color SpecialWhitespaceSpaceBackColor { get; set; } = Color.Empty;

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        public SyntaxEditorRenderer()
        {
            // This subscribes to a static system event, which keeps the renderer reachable until
            // Dispose unsubscribes it. Every instance must therefore be disposed.
            SystemEvents.UserPreferenceChanged += new UserPreferenceChangedEventHandler(this.System_UserPreferenceChanged);

            // Set defaults
            this.ResetResetAllPropertiesOnSystemColorChange();
            // A forced reset is used because the backing fields start out at default(Color), which
            // is Color.Empty. A non-forced reset would compare against the real defaults and could
            // wrongly treat those empty fields as customized. This call raises PropertyChanged
            // before any subscriber can be attached.
            this.ResetAll(true);
        }
        
        /// <summary>
        /// This has the shape of an EventHandler, so it can be hooked to another object's change
        /// event. The sender is dropped, and the event is re-raised with this renderer as the
        /// sender.
        /// </summary>
        internal void NotifyPropertyChanged(object sender, EventArgs e)
        {
            this.OnPropertyChanged(e);
        }

        /// <summary>
        /// Handles the <see cref="SystemEvents.UserPreferenceChanged"/> event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">A <see cref="UserPreferenceChangedEventArgs"/> that contains the event data.</param>
        private void System_UserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            // Only color-category changes trigger the reset, and only when the flag is set. The
            // reset is forced, so customized values are also overwritten with the new system-based
            // defaults.
            if ((resetAllPropertiesOnSystemColorChange) && (e.Category == UserPreferenceCategory.Color))
                this.ResetAll(true);
        }
        
        /// <summary>
        /// Returns the pattern repeat length for the specified DashStyle.
        /// </summary>
        /// <param name="dashStyle">The DashStyle.</param>
        /// <returns>The pattern repeat length for the specified DashStyle.</returns>
        internal static int GetDashStylePatternLength(DashStyle dashStyle)
        {
            switch (dashStyle)
            {
                case DashStyle.Dash:
                    return 4;
                case DashStyle.Dot:
                    return 2;
                case DashStyle.DashDot:
                    return 6;
                case DashStyle.DashDotDot:
                    return 8;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Returns or sets the Color to use when drawing content dividers.
        /// </summary>
        [Category("Appearance"), Description("The Color to use when drawing content dividers.")]
        public Color ContentDividerColor
        {
            get
            {
                return contentDividerColor;
            }
            set
            {
                if (contentDividerColor != value)
                {
                    contentDividerColor = value;
                    this.OnPropertyChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Resets the ContentDividerColor property to its default value.
        /// </summary>
        public virtual void ResetContentDividerColor()
        {
            // This default follows the current system palette, so it changes whenever the system
            // colors change.
            this.ContentDividerColor = SystemColors.ControlDark;
        }

        /// <summary>
        /// Returns whether to serialize the ContentDividerColor property.
        /// </summary>
        /// <returns><see langword="true"/> if the ContentDividerColor property should be serialized; otherwise, <see langword="false"/>.</returns>
        public virtual bool ShouldSerializeContentDividerColor()
        {
            // The comparison is against the live SystemColors value. After a theme change, a color
            // that was set from the old palette will count as customized.
            return (this.ContentDividerColor != SystemColors.ControlDark);
        }

        /// <summary>
        /// Returns or sets the DashStyle to use when drawing content dividers.
        /// </summary>
        [Category("Appearance"), Description("The DashStyle to use when drawing content dividers.")]
        public DashStyle ContentDividerDashStyle
        {
            get
            {
                return contentDividerDashStyle;
            }
            set
            {
                if (contentDividerDashStyle != value)
                {
                    contentDividerDashStyle = value;
                    this.OnPropertyChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Resets the ContentDividerDashStyle property to its default value.
        /// </summary>
        public virtual void ResetContentDividerDashStyle()
        {
            this.ContentDividerDashStyle = DashStyle.Solid;
        }

        /// <summary>
        /// Returns whether to serialize the ContentDividerDashStyle property.
        /// </summary>
        /// <returns><see langword="true"/> if the ContentDividerDashStyle property should be serialized; otherwise, <see langword="false"/>.</returns>
        public virtual bool ShouldSerializeContentDividerDashStyle()
        {
            return (this.ContentDividerDashStyle != DashStyle.Solid);
        }

        /// <summary>
        /// Returns or sets the Color to use when drawing the background of the current line.
        /// </summary>
        [Category("Appearance"), Description("The Color to use when drawing the background of the current line.")]
		public Color CurrentLineHighlightBackColor
        {
            get
            {
                return currentLineHighlightBackColor;
            }
            set
            {
                if (currentLineHighlightBackColor != value)
                {
                    currentLineHighlightBackColor = value;
                    this.OnPropertyChanged(EventArgs.Empty);
                }
            }
        }

		/// <summary>
		/// Resets the CurrentLineHighlightBackColor property to its default value.
		/// </summary>
        public virtual void ResetCurrentLineHighlightBackColor()
        {
			this.CurrentLineHighlightBackColor = Color.WhiteSmoke;
        }

		/// <summary>
		/// Returns whether to serialize the CurrentLineHighlightBackColor property.
		/// </summary>
		/// <returns><see langword="true"/> if the CurrentLineHighlightBackColor property should be serialized; otherwise, <see langword="false"/>.</returns>
        public virtual bool ShouldSerializeCurrentLineHighlightBackColor()
        {
			return this.CurrentLineHighlightBackColor != Color.WhiteSmoke;
        }

        /// <summary>
        /// Returns or sets the Color to use when drawing the border of the current line highlight.
        /// </summary>
        [Category("Appearance"), Description("The Color to use when drawing the border of the current line highlight.")]
		public Color CurrentLineHighlightBorderColor
        {
            get
            {
                return currentLineHighlightBorderColor;
            }
            set
            {
                if (currentLineHighlightBorderColor != value)
                {
                    currentLineHighlightBorderColor = value;
                    this.OnPropertyChanged(EventArgs.Empty);
                }
            }
        }

		/// <summary>
		/// Resets the CurrentLineHighlightBorderColor property to its default value.
		/// </summary>
        public virtual void ResetCurrentLineHighlightBorderColor()
        {
			this.CurrentLineHighlightBorderColor = Color.Silver;
        }

		/// <summary>
		/// Returns whether to serialize the CurrentLineHighlightBorderColor property.
		/// </summary>
		/// <returns><see langword="true"/> if the CurrentLineHighlightBorderColor property should be serialized; otherwise, <see langword="false"/>.</returns>
        public virtual bool ShouldSerializeCurrentLineHighlightBorderColor()
        {
			return this.CurrentLineHighlightBorderColor != Color.Silver;
        }
        
        /// <summary>
		/// Returns or sets whether the current line highlight should extend into the margins.
        /// </summary>
        [Category("Appearance"), Description("Indicates whether the current line highlight should extend into the margins.")]
		public bool CurrentLineHighlightExtendsToMargins
        {
            get
            {
                return currentLineHighlightExtendsToMargins;
            }
            set
            {
                if (currentLineHighlightExtendsToMargins != value)
                {
                    currentLineHighlightExtendsToMargins = value;
                    this.OnPropertyChanged(EventArgs.Empty);
                }
            }
        }

		/// <summary>
		/// Resets the CurrentLineHighlightExtendsToMargins property to its default value.
		/// </summary>
        public virtual void ResetCurrentLineHighlightExtendsToMargins()
        {
			this.CurrentLineHighlightExtendsToMargins = false;
        }

		/// <summary>
		/// Returns whether to serialize the CurrentLineHighlightExtendsToMargins property.
		/// </summary>
		/// <returns><see langword="true"/> if the CurrentLineHighlightExtendsToMargins property should be serialized; otherwise, <see langword="false"/>.</returns>
        public virtual bool ShouldSerializeCurrentLineHighlightExtendsToMargins()
        {
			return this.CurrentLineHighlightExtendsToMargins;
        }
        
		/// <summary>
		/// Returns the default renderer.
		/// </summary>
        public static SyntaxEditorRenderer DefaultRenderer
        {
            get
            {
				// A new renderer is created on every access. Callers take ownership of it and must
				// dispose it, because the constructor hooks a system event.
				return new VisualStudio2005SyntaxEditorRenderer();
            }
        }

        /// <summary>
        /// Releases all resources used by this object.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
			// The handler is removed by value. Delegate equality on the same target and method
			// makes this removal match the subscription made in the constructor.
			base.Dispose(disposing);
            SystemEvents.UserPreferenceChanged -= new UserPreferenceChangedEventHandler(this.System_UserPreferenceChanged);
        }

        /// <summary>
        /// Draws the background of the current line highlight.
        /// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The bounds.</param>
        protected virtual void DrawCurrentLineHighlightBackground(PaintEventArgs e, Rectangle bounds)
        {
			// Color.Empty turns the fill off entirely, so it can be used to disable the highlight
			// background.
			if (currentLineHighlightBackColor != Color.Empty)
				SolidColorBackgroundFill.Draw(e.Graphics, bounds, currentLineHighlightBackColor);
        }

        /// <summary>
        /// Draws the border around the current line highlight.
        /// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
        /// <param name="bounds">The bounds.</param>
        protected virtual void DrawCurrentLineHighlightBorder(PaintEventArgs e, Rectangle bounds)
        {
			// Only the top and bottom edges are drawn, so highlights on adjacent lines look like
			// one band. The value Right - 1 keeps the line inside the bounds.
			if (currentLineHighlightBorderColor != Color.Empty)
			{
				Pen pen = new Pen(currentLineHighlightBorderColor);
				e.Graphics.DrawLine(pen, bounds.Left, bounds.Top, bounds.Right - 1, bounds.Top);
				e.Graphics.DrawLine(pen, bounds.Left, bounds.Bottom - 1, bounds.Right - 1, bounds.Bottom - 1);
				pen.Dispose();
			}
        }

		public virtual void DrawOutliningIndicator(PaintEventArgs e, Rectangle bounds, EditorView view, DocumentLine documentLine, DisplayLine displayLine)
		{
			// Box side is clamped to at least 8 px and otherwise fits the line with margins of 9
			// px vertically and 6 px horizontally. For example, bounds 12 wide by 18 high gives
			// min(9, 6) = 6, raised to 8; bounds 16 by 24 gives min(15, 10) = 10.
			int circleSize = Math.Max(8, Math.Min((bounds.Height - 9), (bounds.Width - 6)));
			DisplayLineOutliningState displayLineOutliningState = displayLine.OutliningState;

			// No drawing is required
			if (displayLineOutliningState == DisplayLineOutliningState.None)
				return;

			// Get requisite Pens and Brushes
			Pen       boxPen = new Pen(outliningIndicatorForeColor);
            SolidBrush boxBackBrush = new SolidBrush(outliningIndicatorBackColor);

            // Draw according to the outlining state
            switch (displayLineOutliningState)
			{
				case DisplayLineOutliningState.InBlock:
					// Draw the full vertical line
					int xPos = bounds.Left + (circleSize / 2) + 1;
					e.Graphics.DrawLine(boxPen, xPos, bounds.Top, xPos, bounds.Bottom);
					break;
				case DisplayLineOutliningState.ExpandedSubBlockStart:
					// Draw the top half of the vertical line
					xPos = bounds.Left + (circleSize / 2) + 1;
					// The box outline starts at Top + (Height - circleSize) / 2 + 1, so the upper
					// stem stops exactly where the box border begins and does not cross into the
					// box.
					e.Graphics.DrawLine(boxPen, xPos, bounds.Top, xPos, bounds.Top + (bounds.Height - circleSize) / 2 + 1);
					// Draw the minus box
					e.Graphics.FillRectangle(boxBackBrush, bounds.Left + 2, bounds.Top + (bounds.Height - circleSize) / 2 + 2, circleSize - 1, circleSize - 1);
					e.Graphics.DrawRectangle(boxPen, bounds.Left + 1, bounds.Top + (bounds.Height - circleSize) / 2 + 1, circleSize, circleSize);
					// The minus bar runs from Left + 3 to Left + circleSize - 1, which keeps one
					// pixel of background between the bar and each side of the box border at Left
					// + 1 and Left + circleSize + 1.
					e.Graphics.DrawLine(boxPen, bounds.Left + 3, bounds.Top + (bounds.Height / 2) + 1, bounds.Left + circleSize - 1, bounds.Top + (bounds.Height / 2) + 1);
					// Draw the bottom half of the vertical line
					if (displayLine.Index != view.DisplayLines.Count - 1)
						e.Graphics.DrawLine(boxPen, xPos, bounds.Top + (bounds.Height - circleSize) / 2 + circleSize + 1, xPos, bounds.Bottom);
					break;
				case DisplayLineOutliningState.ExpandedSubBlockEnd:
					// Draw the full vertical line
					xPos = bounds.Left + (circleSize / 2) + 1;
					e.Graphics.DrawLine(boxPen, xPos, bounds.Top, xPos, bounds.Bottom);
					// When a content divider follows this line, the horizontal end tick is left
					// out so it does not overlap the divider.
					if (!((view.SyntaxEditor.ContentDividersVisible) && (displayLine.HasContentDividerAfter)))
						// Draw the horizontal line
						e.Graphics.DrawLine(boxPen, xPos, bounds.Top + (bounds.Height / 2) + 1, bounds.Left + circleSize + 2, bounds.Top + (bounds.Height / 2) + 1);
					break;
				case DisplayLineOutliningState.ExpandedBlockStart:
					// Draw the minus box
					e.Graphics.FillRectangle(boxBackBrush, bounds.Left + 2, bounds.Top + (bounds.Height - circleSize) / 2 + 2, circleSize - 1, circleSize - 1);
					e.Graphics.DrawRectangle(boxPen, bounds.Left + 1, bounds.Top + (bounds.Height - circleSize) / 2 + 1, circleSize, circleSize);
					e.Graphics.DrawLine(boxPen, bounds.Left + 3, bounds.Top + (bounds.Height / 2) + 1, bounds.Left + circleSize - 1, bounds.Top + (bounds.Height / 2) + 1);
					break;
				case DisplayLineOutliningState.ExpandedBlockEnd:
					// Draw the top half of the vertical line
					xPos = bounds.Left + (circleSize / 2) + 1;
					// With a divider after the block end, the stem is drawn in the divider's color
					// and dash style instead of the indicator color, so the two blend into one
					// line.
					if ((view.SyntaxEditor.ContentDividersVisible) && (displayLine.HasContentDividerAfter))
					{
						Pen pen = new Pen(ContentDividerColor);
						// The dash style is assigned only for non-solid styles, because a new Pen
						// already defaults to solid.
						if (ContentDividerDashStyle != DashStyle.Solid)
							pen.DashStyle = ContentDividerDashStyle;
						e.Graphics.DrawLine(pen, xPos, bounds.Top, xPos, bounds.Bottom);
						pen.Dispose();
					}
					else
					{
						e.Graphics.DrawLine(boxPen, xPos, bounds.Top, xPos, bounds.Top + (bounds.Height / 2) + 1);
						e.Graphics.DrawLine(boxPen, xPos, bounds.Top + (bounds.Height / 2) + 1, bounds.Left + circleSize + 2, bounds.Top + (bounds.Height / 2) + 1);
					}
					break;
				case DisplayLineOutliningState.ContractedSubBlock:
					// Draw the top half of the vertical line
					xPos = bounds.Left + (circleSize / 2) + 1;
					e.Graphics.DrawLine(boxPen, xPos, bounds.Top, xPos, bounds.Top + (bounds.Height - circleSize) / 2 + 1);
					// Draw the plus box
					e.Graphics.FillRectangle(boxBackBrush, bounds.Left + 2, bounds.Top + (bounds.Height - circleSize) / 2 + 2, circleSize - 1, circleSize - 1);
					e.Graphics.DrawRectangle(boxPen, bounds.Left + 1, bounds.Top + (bounds.Height - circleSize) / 2 + 1, circleSize, circleSize);
					e.Graphics.DrawLine(boxPen, bounds.Left + 3, bounds.Top + (bounds.Height / 2) + 1, bounds.Left + circleSize - 1, bounds.Top + (bounds.Height / 2) + 1);
					// The vertical bar of the plus sign spans from two pixels below the box top to
					// one pixel above its bottom edge, matching the inset of the horizontal bar.
					e.Graphics.DrawLine(boxPen, xPos, bounds.Top + (bounds.Height - circleSize) / 2 + 3, xPos, bounds.Top + (bounds.Height - circleSize) / 2 + circleSize - 1);
					// Draw the bottom half of the vertical line
					if (displayLine.Index != view.DisplayLines.Count - 1)
						e.Graphics.DrawLine(boxPen, xPos, bounds.Top + (bounds.Height - circleSize) / 2 + circleSize + 1, xPos, bounds.Bottom);
					break;
				case DisplayLineOutliningState.ContractedBlock:
					// xPos is still assigned here even though no stem is drawn, because the plus
					// sign's vertical bar below uses it.
					xPos = bounds.Left + (circleSize / 2) + 1;
					// Draw the plus box
					e.Graphics.FillRectangle(boxBackBrush, bounds.Left + 2, bounds.Top + (bounds.Height - circleSize) / 2 + 2, circleSize - 1, circleSize - 1);
					e.Graphics.DrawRectangle(boxPen, bounds.Left + 1, bounds.Top + (bounds.Height - circleSize) / 2 + 1, circleSize, circleSize);
					e.Graphics.DrawLine(boxPen, bounds.Left + 3, bounds.Top + (bounds.Height / 2) + 1, bounds.Left + circleSize - 1, bounds.Top + (bounds.Height / 2) + 1);
					e.Graphics.DrawLine(boxPen, xPos, bounds.Top + (bounds.Height - circleSize) / 2 + 3, xPos, bounds.Top + (bounds.Height - circleSize) / 2 + circleSize - 1);
					break;
			}

			// The pen and brush are disposed only on this path. An early return for the None state
			// happens before they are created, so nothing leaks there.
			boxPen.Dispose();
			boxBackBrush.Dispose();
		}

		public virtual void DrawScrollBarBackground(PaintEventArgs e, Rectangle bounds, QuaneniaSoftware.WinUICore.ScrollBar scrollBar)
		{
			HatchedBackgroundFill.Draw(e.Graphics, bounds, SystemColors.ControlLightLight, SystemColors.ScrollBar);
		}

        public virtual void DrawScrollBarButton(PaintEventArgs e, Rectangle bounds, ScrollBarButton button)
        {
            // Get the basic button state representing the current draw state
            ButtonState buttonState = ButtonState.Normal;
            UIElementDrawState drawState = button.GetDrawState();
            // The Pressed flag takes priority over hover. Hover requires both MouseOver and
            // PrimaryMouseOver to be set, not just one of them; a classic scroll button has no
            // hot look, so a hovered button keeps the normal state.
            if ((drawState & UIElementDrawState.Pressed) == UIElementDrawState.Pressed)
                buttonState = ButtonState.Pushed;
            else if ((drawState & (UIElementDrawState.MouseOver | UIElementDrawState.PrimaryMouseOver)) == (UIElementDrawState.MouseOver | UIElementDrawState.PrimaryMouseOver))
                buttonState = ButtonState.Normal;

			// Only the small decrease and increase buttons are painted. Buttons bound to any other
			// command draw nothing.
			if (button.CommandLink.Command == button.ScrollBar.DecreaseSmallCommand)
			{
	            // Draw the standard scroll button
				ControlPaint.DrawScrollButton(e.Graphics, bounds, (button.ScrollBar.Orientation == Orientation.Horizontal ? ScrollButton.Left : ScrollButton.Up), buttonState);
			}
			else if (button.CommandLink.Command == button.ScrollBar.IncreaseSmallCommand)
			{
	            // Draw the standard scroll button
				ControlPaint.DrawScrollButton(e.Graphics, bounds, (button.ScrollBar.Orientation == Orientation.Horizontal ? ScrollButton.Right : ScrollButton.Down), buttonState);
			}
        }

		public virtual void DrawScrollBarThumb(PaintEventArgs e, Rectangle bounds, ScrollBarThumb thumb)
		{
			// A disabled scroll bar gets no thumb at all, and its track background shows through.
			if (thumb.ScrollBar.Enabled)
			{
				e.Graphics.FillRectangle(SystemBrushes.Control, bounds);
				// This draws a two-pixel raised 3D edge: light and very light on the top and left,
				// dark and very dark on the bottom and right. Each inner line is inset by one
				// pixel from the outer line.
				e.Graphics.DrawLine(SystemPens.ControlLight, bounds.Left, bounds.Bottom - 2, bounds.Left, bounds.Top);
				e.Graphics.DrawLine(SystemPens.ControlLight, bounds.Left, bounds.Top, bounds.Right - 2, bounds.Top);
				e.Graphics.DrawLine(SystemPens.ControlDarkDark, bounds.Right - 1, bounds.Top, bounds.Right - 1, bounds.Bottom - 1);
				e.Graphics.DrawLine(SystemPens.ControlDarkDark, bounds.Right - 1, bounds.Bottom - 1, bounds.Left, bounds.Bottom - 1);
				e.Graphics.DrawLine(SystemPens.ControlLightLight, bounds.Left + 1, bounds.Bottom - 3, bounds.Left + 1, bounds.Top + 1);
				e.Graphics.DrawLine(SystemPens.ControlLightLight, bounds.Left + 1, bounds.Top + 1, bounds.Right - 3, bounds.Top + 1);
				e.Graphics.DrawLine(SystemPens.ControlDark, bounds.Right - 2, bounds.Top + 1, bounds.Right - 2, bounds.Bottom - 2);
				e.Graphics.DrawLine(SystemPens.ControlDark, bounds.Right - 2, bounds.Bottom - 2, bounds.Left + 1, bounds.Bottom - 2);
			}
		}

        public virtual void DrawTextAreaDisplayLinePost(PaintEventArgs e, Rectangle bounds, EditorView view, DocumentLine documentLine, DisplayLine displayLine)
        {
        }

        public virtual void DrawTextAreaDisplayLinePre(PaintEventArgs e, Rectangle bounds, EditorView view, DocumentLine documentLine, DisplayLine displayLine)
        {
        }

        public override bool Equals(object obj)
        {
			return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    
        /// <summary>
        /// Returns or sets the Color to use when drawing indentation guides.
        /// </summary>
        [Category("Appearance"), Description("The Color to use when drawing indentation guides.")]
		public Color IndentationGuideColor
        {
            get
            {
                return indentationGuideColor;
            }
            set
            {
                if (indentationGuideColor != value)
                {
                    indentationGuideColor = value;
                    this.OnPropertyChanged(EventArgs.Empty);
                }
            }
        }

		/// <summary>
		/// Resets the IndentationGuideColor property to its default value.
		/// </summary>
        public virtual void ResetIndentationGuideColor()
        {
			// The alpha value of 50 out of 255 makes the guide about 20 percent opaque, so it
			// blends with the text background.
			this.IndentationGuideColor = Color.FromArgb(50, Color.Silver);
        }

		/// <summary>
		/// Returns whether to serialize the IndentationGuideColor property.
		/// </summary>
		/// <returns><see langword="true"/> if the IndentationGuideColor property should be serialized; otherwise, <see langword="false"/>.</returns>
        public virtual bool ShouldSerializeIndentationGuideColor()
        {
			// Color equality compares the stored ARGB value as well as the name and kind. An
			// equivalent color created some other way can still count as customized.
			return (this.IndentationGuideColor != Color.FromArgb(50, Color.Silver));
        }
    
        /// <summary>
        /// Returns or sets the Color to use for displaying saved line modification marks.
        /// </summary>
        [Category("Appearance"), Description("The Color to use for displaying saved line modification marks.")]
        public Color LineModificationMarkingSavedColor
        {
            get
            {
                return lineModificationMarkingSavedColor;
            }
            set
            {
                if (lineModificationMarkingSavedColor != value)
                {
                    lineModificationMarkingSavedColor = value;
                    this.OnPropertyChanged(EventArgs.Empty);
                }
            }
        }
        
		/// <summary>
		/// Resets the LineModificationMarkingSavedColor property to its default value.
		/// </summary>
        public virtual void ResetLineModificationMarkingSavedColor()
        {
			this.LineModificationMarkingSavedColor = Color.FromArgb(108, 226, 108);
        }

		/// <summary>
		/// Returns whether to serialize the LineModificationMarkingSavedColor property.
		/// </summary>
		/// <returns><see langword="true"/> if the LineModificationMarkingSavedColor property should be serialized; otherwise, <see langword="false"/>.</returns>
        public virtual bool ShouldSerializeLineModificationMarkingSavedColor()
        {
			return this.LineModificationMarkingSavedColor != Color.FromArgb(108, 226, 108);
        }

        /// <summary>
        /// Returns or sets the Color to use for displaying unsaved line modification marks.
        /// </summary>
        [Category("Appearance"), Description("The Color to use for displaying unsaved line modification marks.")]
        public Color LineModificationMarkingUnsavedColor
        {
            get
            {
                return lineModificationMarkingUnsavedColor;
            }
            set
            {
                if (lineModificationMarkingUnsavedColor != value)
                {
                    lineModificationMarkingUnsavedColor = value;
                    this.OnPropertyChanged(EventArgs.Empty);
                }
            }
        }
        
		/// <summary>
		/// Resets the LineModificationMarkingUnsavedColor property to its default value.
		/// </summary>
        public virtual void ResetLineModificationMarkingUnsavedColor()
        {
			this.LineModificationMarkingUnsavedColor = Color.FromArgb(255, 238, 98);
        }

		/// <summary>
		/// Returns whether to serialize the LineModificationMarkingUnsavedColor property.
		/// </summary>
		/// <returns><see langword="true"/> if the LineModificationMarkingUnsavedColor property should be serialized; otherwise, <see langword="false"/>.</returns>
        public virtual bool ShouldSerializeLineModificationMarkingUnsavedColor()
        {
			return this.LineModificationMarkingUnsavedColor != Color.FromArgb(255, 238, 98);
        }
        
        /// <summary>
        /// Raises the <see cref="PropertyChanged"/> event.
        /// </summary>
        /// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
        protected virtual void OnPropertyChanged(EventArgs e)
        {
            // The handler is tested and then invoked through the field in two separate reads.
            // Removing a handler on another thread between the two reads could leave the delegate
            // null.
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, e);
        }
        
        /// <summary>
        /// Returns or sets the Color to use for drawing the background of outlining indicators.
        /// </summary>
        [Category("Appearance"), Description("The Color to use for drawing the background of outlining indicators.")]
        public Color OutliningIndicatorBackColor
        {
            get
            {
                return outliningIndicatorBackColor;
            }
            set
            {
                if (outliningIndicatorBackColor != value)
                {
                    outliningIndicatorBackColor = value;
                    this.OnPropertyChanged(EventArgs.Empty);
                }
            }
        }
        
		/// <summary>
		/// Resets the OutliningIndicatorBackColor property to its default value.
		/// </summary>
        public virtual void ResetOutliningIndicatorBackColor()
        {
			this.OutliningIndicatorBackColor = SystemColors.ControlLightLight;
        }

		/// <summary>
		/// Returns whether to serialize the OutliningIndicatorBackColor property.
		/// </summary>
		/// <returns><see langword="true"/> if the OutliningIndicatorBackColor property should be serialized; otherwise, <see langword="false"/>.</returns>
        public virtual bool ShouldSerializeOutliningIndicatorBackColor()
        {
			return this.OutliningIndicatorBackColor != SystemColors.ControlLightLight;
        }
    
        /// <summary>
        /// Returns or sets the Color to use for drawing the foreground of outlining indicators.
        /// </summary>
        [Category("Appearance"), Description("The Color to use for drawing the foreground of outlining indicators.")]
        public Color OutliningIndicatorForeColor
        {
            get
            {
                return outliningIndicatorForeColor;
            }
            set
            {
                if (outliningIndicatorForeColor != value)
                {
                    outliningIndicatorForeColor = value;
                    this.OnPropertyChanged(EventArgs.Empty);
                }
            }
        }
        
		/// <summary>
		/// Resets the OutliningIndicatorForeColor property to its default value.
		/// </summary>
        public virtual void ResetOutliningIndicatorForeColor()
        {
			this.OutliningIndicatorForeColor = SystemColors.ControlDark;
        }

		/// <summary>
		/// Returns whether to serialize the OutliningIndicatorForeColor property.
		/// </summary>
		/// <returns><see langword="true"/> if the OutliningIndicatorForeColor property should be serialized; otherwise, <see langword="false"/>.</returns>
        public virtual bool ShouldSerializeOutliningIndicatorForeColor()
        {
			return this.OutliningIndicatorForeColor != SystemColors.ControlDark;
        }
        
        /// <summary>
        /// Resets all properties to their default values.
        /// </summary>
        /// <param name="force"><see langword="true"/> to forcefully set all default property values, <see langword="false"/> to only set default values for properties that are not customized.</param>
        protected virtual void ResetAll(bool force)
        {
            if ((force) || (!this.ShouldSerializeContentDividerColor()))
                this.ResetContentDividerColor();
            if ((force) || (!this.ShouldSerializeContentDividerDashStyle()))
                this.ResetContentDividerDashStyle();
            
            if ((force) || (!this.ShouldSerializeCurrentLineHighlightBackColor()))
                this.ResetCurrentLineHighlightBackColor();
            if ((force) || (!this.ShouldSerializeCurrentLineHighlightBorderColor()))
                this.ResetCurrentLineHighlightBorderColor();
            if ((force) || (!this.ShouldSerializeCurrentLineHighlightExtendsToMargins()))
                this.ResetCurrentLineHighlightExtendsToMargins();
                
            if ((force) || (!this.ShouldSerializeIndentationGuideColor()))
                this.ResetIndentationGuideColor();
            
            if ((force) || (!this.ShouldSerializeLineModificationMarkingSavedColor()))
                this.ResetLineModificationMarkingSavedColor();
            if ((force) || (!this.ShouldSerializeLineModificationMarkingUnsavedColor()))
                this.ResetLineModificationMarkingUnsavedColor();
    
            if ((force) || (!this.ShouldSerializeOutliningIndicatorBackColor()))
                this.ResetOutliningIndicatorBackColor();
            if ((force) || (!this.ShouldSerializeOutliningIndicatorForeColor()))
                this.ResetOutliningIndicatorForeColor();
                
            if ((force) || (!this.ShouldSerializeSelectionFocusedBackColor()))
                this.ResetSelectionFocusedBackColor();
            if ((force) || (!this.ShouldSerializeSelectionFocusedBorderColor()))
                this.ResetSelectionFocusedBorderColor();
            if ((force) || (!this.ShouldSerializeSelectionFocusedForeColor()))
                this.ResetSelectionFocusedForeColor();
            if ((force) || (!this.ShouldSerializeSelectionUnfocusedBackColor()))
                this.ResetSelectionUnfocusedBackColor();
            if ((force) || (!this.ShouldSerializeSelectionUnfocusedBorderColor()))
                this.ResetSelectionUnfocusedBorderColor();
            if ((force) || (!this.ShouldSerializeSelectionUnfocusedForeColor()))
                this.ResetSelectionUnfocusedForeColor();
                
            if ((force) || (!this.ShouldSerializeWhitespaceSpaceForeColor()))
                this.ResetWhitespaceSpaceForeColor();
            if ((force) || (!this.ShouldSerializeWhitespaceTabForeColor()))
                this.ResetWhitespaceTabForeColor();
            if ((force) || (!this.ShouldSerializeWordWrapGlyphColor()))
                this.ResetWordWrapGlyphColor();
        }

        /// <summary>
        /// Returns or sets whether to reset all properties when a system color change event occurs.
        /// </summary>
        [Category("Behavior"), Description("Whether to reset all properties when a system color change event occurs."), DefaultValue(true)]
        public bool ResetAllPropertiesOnSystemColorChange
        {
            get
            {
                return resetAllPropertiesOnSystemColorChange;
            }
            set
            {
                // Setting this does not raise PropertyChanged, because it affects behavior and not
                // drawing.
                resetAllPropertiesOnSystemColorChange = value;
            }
        }
    
        /// <summary>
    	/// Resets the ResetAllPropertiesOnSystemColorChange property to its default value.
    	/// </summary>
        public virtual void ResetResetAllPropertiesOnSystemColorChange()
        {
    		// The reset value is false while the attribute declares DefaultValue(true).
    		// ShouldSerialize is what decides serialization: it returns true only when the flag is
    		// set.
    		this.ResetAllPropertiesOnSystemColorChange = false;
        }
    
    	/// <summary>
    	/// Returns whether to serialize the ResetAllPropertiesOnSystemColorChange property.
    	/// </summary>
    	/// <returns><see langword="true"/> if the ResetAllPropertiesOnSystemColorChange property should be serialized; otherwise, <see langword="false"/>.</returns>
        public virtual bool ShouldSerializeResetAllPropertiesOnSystemColorChange()
        {
    		return this.ResetAllPropertiesOnSystemColorChange;
        }

        /// <summary>
        /// Returns or sets the Color to use when drawing the background of a focused selection.
        /// </summary>
        [Category("Appearance"), Description("The Color to use when drawing the background of a focused selection.")]
        public Color SelectionFocusedBackColor
        {
            get
            {
                return selectionFocusedBackColor;
            }
            set
            {
                if (selectionFocusedBackColor != value)
                {
                    selectionFocusedBackColor = value;
                    this.OnPropertyChanged(EventArgs.Empty);
                }
            }
        }
        
        /// <summary>
    	/// Resets the SelectionFocusedBackColor property to its default value.
    	/// </summary>
        public virtual void ResetSelectionFocusedBackColor()
        {
    		this.SelectionFocusedBackColor = SystemColors.Highlight;
        }
    
        /// <summary>
    	/// Returns whether to serialize the SelectionFocusedBackColor property.
    	/// </summary>
    	/// <returns><see langword="true"/> if the SelectionFocusedBackColor property should be serialized; otherwise, <see langword="false"/>.</returns>
        public virtual bool ShouldSerializeSelectionFocusedBackColor()
        {
    		return this.SelectionFocusedBackColor != SystemColors.Highlight;
        }

        /// <summary>
        /// Returns or sets the Color to use when drawing the border of a focused selection.
        /// </summary>
        [Category("Appearance"), Description("The Color to use when drawing the border of a focused selection.")]
        public Color SelectionFocusedBorderColor
        {
            get
            {
                return selectionFocusedBorderColor;
            }
            set
            {
                if (selectionFocusedBorderColor != value)
                {
                    selectionFocusedBorderColor = value;
                    this.OnPropertyChanged(EventArgs.Empty);
                }
            }
        }
  
        /// <summary>
    	/// Resets the SelectionFocusedBorderColor property to its default value.
    	/// </summary>
        public virtual void ResetSelectionFocusedBorderColor()
        {
    		// Color.Empty means no selection border is drawn by default.
    		this.SelectionFocusedBorderColor = Color.Empty;
        }
    
        /// <summary>
    	/// Returns whether to serialize the SelectionFocusedBorderColor property.
    	/// </summary>
    	/// <returns><see langword="true"/> if the SelectionFocusedBorderColor property should be serialized; otherwise, <see langword="false"/>.</returns>
        public virtual bool ShouldSerializeSelectionFocusedBorderColor()
        {
    		return this.SelectionFocusedBorderColor != Color.Empty;
        }

        /// <summary>
        /// Returns or sets the Color to use when drawing the foreground of a focused selection.
        /// </summary>
        [Category("Appearance"), Description("The Color to use when drawing the foreground of a focused selection.")]
        public Color SelectionFocusedForeColor
        {
            get
            {
                return selectionFocusedForeColor;
            }
            set
            {
                if (selectionFocusedForeColor != value)
                {
                    selectionFocusedForeColor = value;
                    this.OnPropertyChanged(EventArgs.Empty);
                }
            }
        }
        
        /// <summary>
    	/// Resets the SelectionFocusedForeColor property to its default value.
    	/// </summary>
        public virtual void ResetSelectionFocusedForeColor()
        {
    		this.SelectionFocusedForeColor = SystemColors.HighlightText;
        }
    
        /// <summary>
    	/// Returns whether to serialize the SelectionFocusedForeColor property.
    	/// </summary>
    	/// <returns><see langword="true"/> if the SelectionFocusedForeColor property should be serialized; otherwise, <see langword="false"/>.</returns>
        public virtual bool ShouldSerializeSelectionFocusedForeColor()
        {
    		return this.SelectionFocusedForeColor != SystemColors.HighlightText;
        }

        /// <summary>
        /// Returns or sets the Color to use when drawing the background of a unfocused selection.
        /// </summary>
        [Category("Appearance"), Description("The Color to use when drawing the background of a unfocused selection.")]
        public Color SelectionUnfocusedBackColor
        {
            get
            {
                return selectionUnfocusedBackColor;
            }
            set
            {
                if (selectionUnfocusedBackColor != value)
                {
                    selectionUnfocusedBackColor = value;
                    this.OnPropertyChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
    	/// Resets the SelectionUnfocusedBackColor property to its default value.
    	/// </summary>
        public virtual void ResetSelectionUnfocusedBackColor()
        {
    		// This mixes the highlight color with the highlight-text color using a 0.3 weight. It
    		// is recomputed from the live system colors each time.
    		this.SelectionUnfocusedBackColor = UIColor.FromMix(SystemColors.Highlight, SystemColors.HighlightText, 0.3f).ToColor();
        }
    
        /// <summary>
    	/// Returns whether to serialize the SelectionUnfocusedBackColor property.
    	/// </summary>
    	/// <returns><see langword="true"/> if the SelectionUnfocusedBackColor property should be serialized; otherwise, <see langword="false"/>.</returns>
        public virtual bool ShouldSerializeSelectionUnfocusedBackColor()
        {
    		// The default is recomputed on each call, so whether this value counts as customized
    		// depends on the current system palette.
    		return this.SelectionUnfocusedBackColor != UIColor.FromMix(SystemColors.Highlight, SystemColors.HighlightText, 0.3f).ToColor();
        }

        /// <summary>
        /// Returns or sets the Color to use when drawing the border of a unfocused selection.
        /// </summary>
        [Category("Appearance"), Description("The Color to use when drawing the border of a unfocused selection.")]
        public Color SelectionUnfocusedBorderColor
        {
            get
            {
                return selectionUnfocusedBorderColor;
            }
            set
            {
                if (selectionUnfocusedBorderColor != value)
                {
                    selectionUnfocusedBorderColor = value;
                    this.OnPropertyChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
    	/// Resets the SelectionUnfocusedBorderColor property to its default value.
    	/// </summary>
        public virtual void ResetSelectionUnfocusedBorderColor()
        {
    		this.SelectionUnfocusedBorderColor = Color.Empty;
        }
    
        /// <summary>
    	/// Returns whether to serialize the SelectionUnfocusedBorderColor property.
    	/// </summary>
    	/// <returns><see langword="true"/> if the SelectionUnfocusedBorderColor property should be serialized; otherwise, <see langword="false"/>.</returns>
        public virtual bool ShouldSerializeSelectionUnfocusedBorderColor()
        {
    		return this.SelectionUnfocusedBorderColor != Color.Empty;
        }

        /// <summary>
        /// Returns or sets the Color to use when drawing the foreground of a unfocused selection.
        /// </summary>
        [Category("Appearance"), Description("The Color to use when drawing the foreground of a unfocused selection.")]
        public Color SelectionUnfocusedForeColor
        {
            get
            {
                return selectionUnfocusedForeColor;
            }
            set
            {
                if (selectionUnfocusedForeColor != value)
                {
                    selectionUnfocusedForeColor = value;
                    this.OnPropertyChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
    	/// Resets the SelectionUnfocusedForeColor property to its default value.
    	/// </summary>
        public virtual void ResetSelectionUnfocusedForeColor()
        {
    		// This uses the same mix with a 0.8 weight, giving the unfocused selection text a
    		// color further along the blend than the back color.
    		this.SelectionUnfocusedForeColor = UIColor.FromMix(SystemColors.Highlight, SystemColors.HighlightText, 0.8f).ToColor();
        }
    
        /// <summary>
    	/// Returns whether to serialize the SelectionUnfocusedForeColor property.
    	/// </summary>
    	/// <returns><see langword="true"/> if the SelectionUnfocusedForeColor property should be serialized; otherwise, <see langword="false"/>.</returns>
        public virtual bool ShouldSerializeSelectionUnfocusedForeColor()
        {
    		return this.SelectionUnfocusedForeColor != UIColor.FromMix(SystemColors.Highlight, SystemColors.HighlightText, 0.8f).ToColor();
        }

        /// <summary>
        /// Returns or sets the Color to use when drawing spaces in the text area.
        /// </summary>
        [Category("Appearance"), Description("The Color to use when drawing spaces in the text area.")]
        public Color WhitespaceSpaceForeColor
        {
            get
            {
                return whitespaceSpaceForeColor;
            }
            set
            {
                if (whitespaceSpaceForeColor != value)
                {
                    whitespaceSpaceForeColor = value;
                    this.OnPropertyChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
    	/// Resets the WhitespaceSpaceForeColor property to its default value.
    	/// </summary>
        public virtual void ResetWhitespaceSpaceForeColor()
        {
    		this.WhitespaceSpaceForeColor = Color.Teal;
        }
    
        /// <summary>
    	/// Returns whether to serialize the WhitespaceSpaceForeColor property.
    	/// </summary>
    	/// <returns><see langword="true"/> if the WhitespaceSpaceForeColor property should be serialized; otherwise, <see langword="false"/>.</returns>
        public virtual bool ShouldSerializeWhitespaceSpaceForeColor()
        {
    		return this.WhitespaceSpaceForeColor != Color.Teal;
        }

        /// <summary>
        /// Returns or sets the Color to use when drawing tabs in the text area.
        /// </summary>
        [Category("Appearance"), Description("The Color to use when drawing tabs in the text area.")]
        public Color WhitespaceTabForeColor
        {
            get
            {
                return whitespaceTabForeColor;
            }
            set
            {
                if (whitespaceTabForeColor != value)
                {
                    whitespaceTabForeColor = value;
                    this.OnPropertyChanged(EventArgs.Empty);
                }
            }
        }
        
        /// <summary>
    	/// Resets the WhitespaceTabForeColor property to its default value.
    	/// </summary>
        public virtual void ResetWhitespaceTabForeColor()
        {
    		this.WhitespaceTabForeColor = Color.Teal;
        }
    
        /// <summary>
    	/// Returns whether to serialize the WhitespaceTabForeColor property.
    	/// </summary>
    	/// <returns><see langword="true"/> if the WhitespaceTabForeColor property should be serialized; otherwise, <see langword="false"/>.</returns>
        public virtual bool ShouldSerializeWhitespaceTabForeColor()
        {
    		return this.WhitespaceTabForeColor != Color.Teal;
        }

        /// <summary>
        /// Returns or sets the Color to use when drawing word wrap glyphs.
        /// </summary>
        [Category("Appearance"), Description("The Color to use when drawing word wrap glyphs.")]
        public Color WordWrapGlyphColor
        {
            get
            {
                return wordWrapGlyphColor;
            }
            set
            {
                if (wordWrapGlyphColor != value)
                {
                    wordWrapGlyphColor = value;
                    this.OnPropertyChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
    	/// Resets the WordWrapGlyphColor property to its default value.
    	/// </summary>
        public virtual void ResetWordWrapGlyphColor()
        {
    		this.WordWrapGlyphColor = Color.Teal;
        }

        /// <summary>
    	/// Returns whether to serialize the WordWrapGlyphColor property.
    	/// </summary>
    	/// <returns><see langword="true"/> if the WordWrapGlyphColor property should be serialized; otherwise, <see langword="false"/>.</returns>
        public virtual bool ShouldSerializeWordWrapGlyphColor()
        {
    		return this.WordWrapGlyphColor != Color.Teal;
        }
    }
}
