using System;
using System.Windows.Forms;
using System.Drawing;
using QuaneniaSoftware.Products.SyntaxEditor;

namespace QuaneniaSoftware.SyntaxEditor {
	// ** NOTES ** //
	// *
	// * This class is an internal utility class for displaying MarkupLabel-based tips.
	// *

	/// <summary>
	/// Represents a UI area for displaying a markup label.
	/// </summary>
	internal class MarkupLabelPopup : QuaneniaSoftware.WinUICore.PopupControl {

		// Private member variables
		private IntelliPrompt intelliPrompt;
		private QuaneniaSoftware.MarkupLabel.MarkupLabel markupLabel;
		/// <summary>
		/// Arrow glyphs are drawn once on first request and cached here, then reused for every
		/// later tip until the popup is disposed.
		/// </summary>
		private System.Drawing.Image downArrowImage;
		private System.Drawing.Image upArrowImage;

		/// <summary>
		/// Initializes a MarkupLabelPopup class.
		/// </summary>
		/// <param name="intelliPrompt"><see cref="IntelliPrompt"/> - An <b>IntelliPrompt</b> instance that will own this MarkupLabelPopup object.</param>
		internal MarkupLabelPopup(IntelliPrompt intelliPrompt) {
			this.intelliPrompt = intelliPrompt;

			// Setup popup defaults
			this.AutoClose = false;
			// Drop shadow is copied once at construction, so a later change on the IntelliPrompt
			// does not reach an existing popup.
			this.DropShadowEnabled = intelliPrompt.DropShadowEnabled;
			this.Font = SystemInformation.MenuFont;

			// Create the MarkupLabel control and apply it
			this.markupLabel = new QuaneniaSoftware.MarkupLabel.MarkupLabel();
			this.markupLabel.ForeColor = SystemColors.InfoText;
			this.markupLabel.BackColor = SystemColors.Info;
			this.markupLabel.DownloadImage += new QuaneniaSoftware.MarkupLabel.MarkupLabelDownloadImageEventHandler(this.markupLabel_DownloadImage);
			this.markupLabel.LinkClick += new QuaneniaSoftware.MarkupLabel.MarkupLabelLinkClickEventHandler(markupLabel_LinkClick);
			this.Controls.Add(this.markupLabel);
		}

		/// <summary>
		/// Occurs when an image is to be downloaded and added to the owner <see cref="MarkupLabel"/>.
		/// </summary>
		private void markupLabel_DownloadImage(object sender, QuaneniaSoftware.MarkupLabel.MarkupLabelDownloadImageEventArgs e) {
			// Image sources are matched exactly and case-sensitively: the two built-in glyphs,
			// then "resource:" names, then anything else is passed to the editor event.
			switch (e.Element.Src) {

				case "glyph:DownArrow":
					if (this.downArrowImage == null) {
						// A 9x11 bitmap with the triangle drawn from row 4 down to row 7, columns
						// 1 to 7, leaving margins so the glyph sits mid-line in text.
						this.downArrowImage = new Bitmap(9, 11);
						Graphics graphics = Graphics.FromImage(this.downArrowImage);
						graphics.FillRectangle(SystemBrushes.Control, 0, 0, this.downArrowImage.Width, this.downArrowImage.Height);
						int x = 1;
						int y = 4;
						// Rows shrink by one pixel per side, widths 7, 5, 3, 1, giving a
						// downward-pointing triangle.
						graphics.DrawLine(SystemPens.ControlText, new System.Drawing.Point(x, y), new System.Drawing.Point(x + 6, y));
						graphics.DrawLine(SystemPens.ControlText, new System.Drawing.Point(x + 1, y + 1), new System.Drawing.Point(x + 5, y + 1));
						graphics.DrawLine(SystemPens.ControlText, new System.Drawing.Point(x + 2, y + 2), new System.Drawing.Point(x + 4, y + 2));
						graphics.DrawLine(SystemPens.ControlText, new System.Drawing.Point(x + 3, y + 2), new System.Drawing.Point(x + 3, y + 3));
						graphics.Dispose();
					}
					e.Image = this.downArrowImage;
					break;

				case "glyph:UpArrow":
					if (this.upArrowImage == null) {
						this.upArrowImage = new Bitmap(9, 11);
						Graphics graphics = Graphics.FromImage(this.upArrowImage);
						graphics.FillRectangle(SystemBrushes.Control, 0, 0, this.upArrowImage.Width, this.upArrowImage.Height);
						int x = 1;
						int y = 4;
						// Same triangle as the down arrow but flipped: widths 1, 3, 5, 7 from row
						// 4 to row 7.
						graphics.DrawLine(SystemPens.ControlText, new System.Drawing.Point(x + 3, y), new System.Drawing.Point(x + 3, y + 1));
						graphics.DrawLine(SystemPens.ControlText, new System.Drawing.Point(x + 2, y + 1), new System.Drawing.Point(x + 4, y + 1));
						graphics.DrawLine(SystemPens.ControlText, new System.Drawing.Point(x + 1, y + 2), new System.Drawing.Point(x + 5, y + 2));
						graphics.DrawLine(SystemPens.ControlText, new System.Drawing.Point(x + 0, y + 3), new System.Drawing.Point(x + 6, y + 3));
						graphics.Dispose();
					}
					e.Image = this.upArrowImage;
					break;

				default:
					if (e.Element.Src.StartsWith("resource:")) {
						string resourceName = e.Element.Src.Substring("resource:".Length);
						try {
							// The name is parsed case-insensitively; an unknown name throws and is
							// swallowed, leaving the image unset.
							IconResource resource = (IconResource)Enum.Parse(typeof(IconResource), resourceName, true);
							e.Image = QuaneniaSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.GetIconAsImage(resource);
						}
						catch{}
					}
					else {
						// Any other source is offered to the host through the editor event;
						// exceptions from handlers are swallowed so a bad handler cannot break tip
						// rendering.
						IntelliPromptTipImageRequestedEventArgs IntelliPromptTipImageRequested = new IntelliPromptTipImageRequestedEventArgs(e.Element.Src);
						try {
							this.intelliPrompt.SyntaxEditor.RaiseIntelliPromptTipImageRequestedEvent(IntelliPromptTipImageRequested);
							e.Image = IntelliPromptTipImageRequested.Image;
						}
						catch {}
					}
					break;

			}

		}
		/// <summary>
		/// The two ParameterInfo links cycle overloads inside the editor; every other href goes to
		/// the host's link-click event.
		/// </summary>
		private void markupLabel_LinkClick(object sender, QuaneniaSoftware.MarkupLabel.MarkupLabelLinkClickEventArgs e) {
			switch (e.Element.HRef) {

				case "ParameterInfo:SelectNext":
					this.intelliPrompt.ParameterInfo.SelectNext();
					break;

				case "ParameterInfo:SelectPrevious":
					this.intelliPrompt.ParameterInfo.SelectPrevious();
					break;

				default:
					try {
						this.intelliPrompt.SyntaxEditor.RaiseIntelliPromptTipLinkClickEvent(new IntelliPromptTipLinkClickEventArgs(e.Element.HRef));
					}
					catch {}
					break;

			}
		}

		/// <summary>
		/// Gets/sets the background color of the owner MarkupLabel.
		/// </summary>
		internal Color LabelBackColor {
			get { return this.markupLabel.BackColor; }
			set { this.markupLabel.BackColor = value; }
		}

		/// <summary>
		/// Gets/sets the markup in the owner MarkupLabel.
		/// </summary>
		internal string MarkupText {
			get { return this.markupLabel.Text; }
			set {
				try {
					this.markupLabel.Text = value;
				}
				catch {
					// Malformed markup is replaced by a fixed message instead of throwing out of
					// the setter.
					this.markupLabel.Text = "The XML was improperly formatted.  Please escape it if necessary.";
				}
			}
		}

		/// <summary>
		/// Gets/sets the maximum width of the label.
		/// </summary>
		internal int MaxWidth {
			get { return this.markupLabel.MaxWidth; }
			set { this.markupLabel.MaxWidth = value; }
		}

		/// <summary>
		/// Resizes the popup.
		/// </summary>
		internal void ResizePopup() {
			// The label font follows the popup font before measuring, so the size matches what
			// will be drawn.
			this.markupLabel.Font = this.Font;
			Size size = this.markupLabel.GetPreferredSize();
			// Two pixels are added to leave room for the one-pixel border drawn on each side in
			// OnPaintBackground.
			size.Width += 2;
			size.Height += 2;
			this.Size = size;
			// Must run after Size is set, since DisplayRectangle is derived from the new client
			// area.
			this.markupLabel.Bounds = this.DisplayRectangle;
		}

		/// <summary>
		/// Gets the rectangle that represents the internal display area of the control.
		/// </summary>
		public override Rectangle DisplayRectangle {
			get {
				Rectangle result = base.ClientRectangle;
				// Shrinks by one pixel per edge so the label does not cover the border.
				result.Inflate(-1, -1);
				return result;
			}
		}

		/// <summary>
		/// Releases the resources used by the control.
		/// </summary>
		protected override void Dispose(bool disposing) {
			// Base disposal runs first; the cached glyph bitmaps are owned only by this popup and
			// are released afterwards.
			base.Dispose(disposing);
			if (disposing) {
				if (this.downArrowImage != null) {
					this.downArrowImage.Dispose();
					this.downArrowImage = null;
				}
				if (this.upArrowImage != null) {
					this.upArrowImage.Dispose();
					this.upArrowImage = null;
				}
			}
		}

		/// <summary>
		/// Forces focus to the associated <see cref="IntelliPrompt.SyntaxEditor"/> if this control gets focus.
		/// </summary>
		/// <param name="e">An <see cref="EventArgs"/> that contains event data.</param>
		protected override void OnGotFocus(EventArgs e) {
			base.OnGotFocus(e);
			// Keeps keyboard input in the editor while a tip is shown.
			if (this.intelliPrompt != null) this.intelliPrompt.SyntaxEditor.Focus();
		}

		/// <summary>
		/// Paints the background of the control.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e) {
			// Width and height are reduced by one because DrawRectangle covers one pixel beyond
			// the given size.
			e.Graphics.DrawRectangle(System.Drawing.SystemPens.ControlDarkDark, this.ClientRectangle.Left, this.ClientRectangle.Top, this.ClientRectangle.Width - 1, this.ClientRectangle.Height - 1);
		}

	}

}
