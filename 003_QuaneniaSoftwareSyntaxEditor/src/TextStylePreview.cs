using QuaneniaSoftware.Drawing;
using QuaneniaSoftware.WinUICore;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor {
    /// <summary>
    /// Represents a control that previews the text style.
    /// </summary>
    [
    ToolboxBitmap(typeof(TextStylePreview)),
    ToolboxItem(true)
    ]
    public class TextStylePreview : UIControl {

        /// <see cref="HighlightingStyle"/>
        private HighlightingStyle highlightingStyle;


        /// <summary>
        /// Initializes a new instance of the TextStylePreview class.
        /// </summary>
        public TextStylePreview() {
            // UserPaint makes OnRender draw the whole surface. The Reset calls apply the same
            // defaults that the ShouldSerialize methods test against.
            this.SetStyle(ControlStyles.UserPaint, true);
            this.Text = "AaBbCcXxYyZz";
            this.ResetBackColor();
            this.ResetFont();
            this.ResetForeColor();
        }


        #region BackColor

        /// <summary>
        /// Gets or sets the background color of the control.
        /// </summary>
        /// <value>
        /// The background <see cref="Color"/> of the control.  This property supports the .NET Framework and is not intended to be used directly from your code.
        /// </value>
        [
        Browsable(true),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
        EditorBrowsable(EditorBrowsableState.Always),
        ]
        public override Color BackColor {
            get {
                return base.BackColor;
            }
            set {
                base.BackColor = value;
            }
        }

        /// <summary>
        /// Resets the <see cref="BackColor"/> value to <see cref="SystemColors.Window"/>.
        /// </summary>
        public override void ResetBackColor() {
            // Must stay equal to the value tested in ShouldSerializeBackColor, or the designer
            // will persist the default.
            this.BackColor = SystemColors.Window;
        }

        /// <summary>
        /// Determines whether the <see cref="BackColor"/> property value is different from the default and should be serialized.
        /// </summary>
        /// <returns>
        /// <c>true</c> if the <see cref="BackColor"/> property value should be serialized; otherwise, <c>false</c>.
        /// </returns>
        protected virtual bool ShouldSerializeBackColor() {
            return (this.BackColor != SystemColors.Window);
        }

        #endregion


        #region DefaultSize

        /// <summary>
        /// Gets the default size of the control.
        /// </summary>
        /// <value>The default <see cref="Size"/> of the control.</value>
        protected override Size DefaultSize {
            get {
                return new Size(200, 300);
            }
        }


        #endregion


        #region Font

        /// <summary>
        /// Gets or sets the font of the text displayed by the control.
        /// </summary>
        /// <value>
        /// The <see cref="Font"/> to apply to the text displayed by the control. The default is the value of the <see cref="Control.DefaultFont"/>.
        /// </value>
        [
        Browsable(true),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
        EditorBrowsable(EditorBrowsableState.Always),
        ]
        public override Font Font {
            get {
                return base.Font;
            }
            set {
                base.Font = value;
            }
        }

        /// <summary>
        /// Resets the <see cref="Font"/> to its default value.
        /// </summary>
        public override void ResetFont() {
            // Each reset creates a new Font instance. Keep the family and size identical to those
            // in ShouldSerializeFont.
            this.Font = new Font("Courier New", 10);
        }

        /// <summary>
        /// Determines whether the <see cref="Font"/> property value is different from the default and should be serialized.
        /// </summary>
        /// <returns>
        /// <c>true</c> if the <see cref="Font"/> property value should be serialized; otherwise, <c>false</c>.
        /// </returns>
        protected virtual bool ShouldSerializeFont() {
            // A new Font is built on every call and compared with Equals, so the value is
            // compared, not the reference.
            using (Font defaultFont = new Font("Courier New", 10)) {
                return ((this.Font == null) || (!this.Font.Equals(defaultFont)));
            }
        }

        #endregion


        #region HighlightingStyle

        /// <summary>
        /// Gets or sets the highlighting style.
        /// </summary>
        /// <value>
        /// A <see cref="HighlightingStyle"/>.
        /// </value>
        [
        Browsable(false),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)
        ]
        public HighlightingStyle HighlightingStyle {
            get {
                return this.highlightingStyle;
            }
            set {
                // No equality check is made, so every assignment repaints. Null is allowed and
                // previews with the plain defaults.
                this.highlightingStyle = value;
                this.Invalidate();
            }
        }


        #endregion


        /// <summary>
        /// Handles when the control is being rendered.
        /// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/> containing data related to the event.</param>
        protected override void OnRender(PaintEventArgs e) {
            // An empty BackColor falls back to the window color, and the text color starts as
            // ControlText.
            HighlightingStyleResolver styleResolver = new HighlightingStyleResolver(this.Font, (this.BackColor != Color.Empty) ? this.BackColor : SystemColors.Window);
            styleResolver.SetForeColor(SystemColors.ControlText);
            styleResolver.UseCurrentData = false;
            styleResolver.ResetMerged(true);

            if (this.highlightingStyle != null) {
                styleResolver.ApplyHighlightingStyleColors(this.highlightingStyle);
                // Colors are always applied; font and adornments are applied only when the style
                // marks them as changed.
                if (this.highlightingStyle.HasFontChange) styleResolver.ApplyHighlightingStyleFont(this.highlightingStyle);
                if (this.highlightingStyle.HasAdornments) styleResolver.ApplyHighlightingStyleAdornments(this.highlightingStyle);
            }

            // Merge runs before any resolved color, font or line is read below.
            styleResolver.Merge(this.Text, 0, 0);
            if (styleResolver.BackColor != Color.Empty) {
                SolidBrush solidBrush = new SolidBrush(styleResolver.BackColor);
                e.Graphics.FillRectangle(solidBrush, this.ClientRectangle);
                solidBrush.Dispose();
            }
            else
                e.Graphics.FillRectangle(SystemBrushes.Window, this.ClientRectangle);

            FontStyle style = 0;
            if (styleResolver.Bold)
                style |= FontStyle.Bold;
            if (styleResolver.Italic)
                style |= FontStyle.Italic;

            Font font = new Font(styleResolver.FontFamilyName, styleResolver.FontSize, style);
            // The cell descent is scaled to the font size in its own unit. The rounding happens
            // before an integer division, so the result truncates. For example, size 10, descent
            // 410 and em height 2048 gives 4100 / 2048 = 2. This is computed before the font is
            // disposed below.
            int bottomAdjust = (int)Math.Round(font.Size * font.FontFamily.GetCellDescent(font.Style)) / font.FontFamily.GetEmHeight(font.Style);

            StringFormat stringFormat = QuaneniaSoftware.Drawing.DrawingHelper.GetStringFormat(StringAlignment.Center, StringAlignment.Center, StringTrimming.None, false, false);

            SolidBrush textBrush = new SolidBrush(styleResolver.ForeColor);
            // A width of Int32.MaxValue keeps the sample on one line. The measured size is then
            // centred. For example, client width 200 and text width 96.4 give a left edge of 52,
            // and Ceiling rounds the rectangle outward.
            SizeF textSize = e.Graphics.MeasureString(this.Text, font, Int32.MaxValue, stringFormat);
            Rectangle layoutRectangle = Rectangle.Ceiling(new RectangleF(
               this.ClientRectangle.Left + (float)((this.ClientRectangle.Width - Math.Round(textSize.Width)) / 2.0),
               this.ClientRectangle.Top + (float)((this.ClientRectangle.Height - Math.Round(textSize.Height)) / 2.0),
               textSize.Width,
               textSize.Height));
            e.Graphics.DrawString(this.Text, font, textBrush, layoutRectangle, stringFormat);
            textBrush.Dispose();
            stringFormat.Dispose();
            font.Dispose();

            // Update the rectangle for underlines
            layoutRectangle.Inflate(1, 1);
            for (int i = 0; i < styleResolver.LineCount; i++) {
                HighlightingStyleResolver.LineInfo lineInfo = styleResolver.GetLineInfo(i);

                // Create a pen
                Pen pen = new Pen(lineInfo.Color);
                switch (lineInfo.Style) {
                    case HighlightingStyleLineStyle.Dot:
                        pen.DashStyle = DashStyle.Dot;
                        break;
                    case HighlightingStyleLineStyle.Dash:
                        pen.DashStyle = DashStyle.Dash;
                        break;
                    case HighlightingStyleLineStyle.DashDot:
                        pen.DashStyle = DashStyle.DashDot;
                        break;
                }

                if (lineInfo.IsBorder) {
                    // Single-pixel rounded corners are drawn by shortening each edge one pixel at
                    // both ends, leaving the corner pixels blank. This applies only to solid pens.
                    bool paintOrthogonal = ((lineInfo.CornerStyle == HighlightingStyleBorderCornerStyle.SinglePixelRounded) && (pen.DashStyle == DashStyle.Solid));
                    e.Graphics.DrawLine(pen, layoutRectangle.Left, layoutRectangle.Top + (paintOrthogonal ? 1 : 0), layoutRectangle.Left, layoutRectangle.Bottom - (paintOrthogonal ? 1 : 0) - 1);
                    e.Graphics.DrawLine(pen, layoutRectangle.Left + (paintOrthogonal ? 1 : 0), layoutRectangle.Top, layoutRectangle.Right - (paintOrthogonal ? 1 : 0) - 1, layoutRectangle.Top);
                    e.Graphics.DrawLine(pen, layoutRectangle.Right - 1, layoutRectangle.Top + (paintOrthogonal ? 1 : 0), layoutRectangle.Right - 1, layoutRectangle.Bottom - (paintOrthogonal ? 1 : 0) - 1);
                    e.Graphics.DrawLine(pen, layoutRectangle.Left + (paintOrthogonal ? 1 : 0), layoutRectangle.Bottom - 1, layoutRectangle.Right - (paintOrthogonal ? 1 : 0) - 1, layoutRectangle.Bottom - 1);
                }
                else {
                    // Underlines sit bottomAdjust above the bottom. Other lines move to about
                    // mid-height. For example, top 10, bottom 30 and adjust 2 give 28 for an
                    // underline and 28 - (9 - 1) = 20 otherwise.
                    int yPosition = layoutRectangle.Bottom - bottomAdjust;
                    if (!lineInfo.IsUnderline)
                        yPosition -= (((yPosition - layoutRectangle.Top) / 2) - 1);

                    // Handle wavy underline
                    if (lineInfo.Style == HighlightingStyleLineStyle.Wave) {
                        // The wave spans y-1 to y+1, so it is raised one pixel if its lower edge
                        // would leave the rectangle.
                        if ((yPosition + 1) >= layoutRectangle.Bottom) yPosition--;
                        int xPosition = layoutRectangle.Left;
                        // The phase follows absolute x modulo 4, with a period of 4 pixels. An odd
                        // starting x draws one lead-in segment, so the loop always steps on even
                        // x: it rises at multiples of 4 and falls at x ≡ 2.
                        switch (xPosition % 4) {
                            case 1:
                                e.Graphics.DrawLine(pen, xPosition, yPosition, xPosition + 1, yPosition - 1);
                                xPosition++;
                                break;
                            case 3:
                                e.Graphics.DrawLine(pen, xPosition, yPosition, xPosition + 1, yPosition + 1);
                                xPosition++;
                                break;
                        }

                        while (xPosition < layoutRectangle.Right) {
                            if (xPosition % 4 == 0)
                                e.Graphics.DrawLine(pen, xPosition, yPosition + 1, xPosition + 1, yPosition);
                            else
                                e.Graphics.DrawLine(pen, xPosition, yPosition - 1, xPosition + 1, yPosition);

                            xPosition += 2;
                        }
                    }
                    else {
                        // A double line is drawn one pixel above and below the position, leaving
                        // the centre row blank.
                        if (lineInfo.Weight == HighlightingStyleLineWeight.Double) {
                            e.Graphics.DrawLine(pen, layoutRectangle.Left, yPosition - 1, layoutRectangle.Right - 1, yPosition - 1);
                            e.Graphics.DrawLine(pen, layoutRectangle.Left, yPosition + 1, layoutRectangle.Right - 1, yPosition + 1);
                        }
                        else
                            e.Graphics.DrawLine(pen, layoutRectangle.Left, yPosition, layoutRectangle.Right - 1, yPosition);
                    }
                }

                pen.Dispose();
            }

            // The frame is drawn last so nothing paints over it.
            e.Graphics.DrawRectangle(SystemPens.ControlDark, this.ClientRectangle.Left, this.ClientRectangle.Top, this.ClientRectangle.Width - 1, this.ClientRectangle.Height - 1);
        }


        #region Text

        /// <summary>
        /// Gets or sets the text displayed by the control.
        /// </summary>
        /// <value>
        /// The <see cref="string"/> to display in the control.  The default is "AaBbCcXxYyZz".
        /// </value>
        [DefaultValue("AaBbCcXxYyZz")]
        public override string Text {
            get {
                return base.Text;
            }
            set {
                // Assigning the same text does not repaint.
                if (this.Text != value) {
                    base.Text = value;
                    this.Invalidate();
                }
            }
        }

        #endregion

    }
}
