using System;
using System.Windows.Forms;
using System.Drawing;
using QuaneniaSoftware.Drawing;
using System.Drawing.Drawing2D;

namespace QuaneniaSoftware.SyntaxEditor {
	// ** NOTES ** //
	// *
	// * This class is an internal utility class for displaying smart tag information.
	// *

	/// <summary>
	/// Represents a UI area for displaying a smart tag.
	/// </summary>
	internal class SmartTagPopup : QuaneniaSoftware.WinUICore.PopupControl {
		
		// Private member variables
		private bool isExpanded = false;
		private IntelliPrompt intelliPrompt;


		/// <summary>
		/// Initializes a new <see cref="SmartTagPopup"/> class.
		/// </summary>
		/// <param name="intelliPrompt"><see cref="IntelliPrompt"/> - The <b>IntelliPrompt</b> instance that will own this control.</param>
		internal SmartTagPopup(IntelliPrompt intelliPrompt) {
			this.intelliPrompt = intelliPrompt;

			// Setup popup defaults
			this.AutoClose = false;
			this.DropShadowEnabled = intelliPrompt.DropShadowEnabled;

		}

		/// <summary>
		/// Gets whether this control should draw as expanded.
		/// </summary>
		internal bool IsExpanded {
			get { return this.isExpanded; }
		}

		/// <summary>
		/// Gets whether the mouse is currently over the item.
		/// </summary>
		private bool IsMouseOver {
			// Uses the live cursor position so it stays correct during resize and paint, not only
			// inside mouse events.
			get { return ((this.Visible) && (this.RectangleToScreen(this.ClientRectangle).Contains(Control.MousePosition))); }
		}

		/// <summary>
		/// Resizes the popup.
		/// </summary>
		internal void ResizePopup() {
			// Expanded while the smart tag menu is open or the mouse is over the indicator; the
			// expanded state widens the control for the arrow.
			this.isExpanded = (this.intelliPrompt.SmartTag.IsPopupDisplayed || this.IsMouseOver);
			// Falls back to 16x16 when there is no active tag or it has no image.
			Size size =
				((this.SmartTag != null) && (this.SmartTag.Image != null) 
				? this.SmartTag.Image.Size 
				: new Size(16, 16)
			);
			// Example for a 16x16 image: collapsed 22x22, expanded 32x22; the extra 10 pixels hold
			// the drop-down arrow.
			size.Width += (this.isExpanded ? (16) : (6));
			size.Height += 6;
			this.Size = size;

			// Size changes alone may not repaint when the expanded state flips without a size
			// change.
			if (this.Visible) this.Invalidate();
		}

		/// <summary>
		/// Gets the current <see cref="SmartTag"/>.
		/// </summary>
		private SmartTag SmartTag {
			get { return this.intelliPrompt.SmartTag.ActiveSmartTag; }
		}

		/// <summary>
		/// Gets the rectangle that represents the internal display area of the control.
		/// </summary>
		public override Rectangle DisplayRectangle {
			get {
				Rectangle result = base.ClientRectangle;
				result.Inflate(-1, -1);
				return result;
			}
		}

		/// <summary>
		/// Raises the <see cref="BaseControl.OnMouseDown"/> event.
		/// </summary>
		/// <param name="e"><see cref="MouseEventArgs"/> - An object that contains event data.</param>
		protected override void OnMouseDown(MouseEventArgs e) {
			base.OnMouseDown(e);

			// Ensure the editor gets focus
			if (this.intelliPrompt != null) this.intelliPrompt.SyntaxEditor.Focus();

			// Hide quick info
			this.intelliPrompt.QuickInfo.Hide();

			// Show the smart tag popup			
			this.intelliPrompt.SyntaxEditor.OnIntelliPromptSmartTagClicked(System.EventArgs.Empty);

		}

		/// <summary>
		/// Raises the <see cref="BaseControl.OnMouseEnter"/> event.
		/// </summary>
		/// <param name="e"><see cref="EventArgs"/> - An object that contains event data.</param>
		protected override void OnMouseEnter(EventArgs e) {
			// Stops the auto-hide timer (id 6) while hovered; OnMouseLeave restarts it.
			base.OnMouseEnter(e);

			// Stop the timer
			this.intelliPrompt.SyntaxEditor.StopUniversalTimer(6);

			// Ensure popup redraws
			this.ResizePopup();

			// Show quick info for hovering
			if ((!this.intelliPrompt.SmartTag.IsPopupDisplayed) && (this.SmartTag != null) && (this.SmartTag.ToolTipText != null))
				this.intelliPrompt.QuickInfo.Show(this.intelliPrompt.SyntaxEditor.PointToClient(new Point(this.Bounds.Left, this.Bounds.Bottom + 5)), this.SmartTag.ToolTipText);

		}

		/// <summary>
		/// Raises the <see cref="BaseControl.OnMouseLeave"/> event.
		/// </summary>
		/// <param name="e"><see cref="EventArgs"/> - An object that contains event data.</param>
		protected override void OnMouseLeave(EventArgs e) {

			// Hide quick info
			this.intelliPrompt.QuickInfo.Hide();

			// Quick info is hidden before the base handler so the tip does not outlive the hover.
			base.OnMouseLeave (e);

			// Ensure popup redraws
			this.ResizePopup();

			// Restart the timer
			if (this.intelliPrompt.SmartTag.AutoHideTimeout > 0)
				this.intelliPrompt.SyntaxEditor.StartUniversalTimer(6, this.intelliPrompt.SmartTag.AutoHideTimeout);

		}

		/// <summary>
		/// Paints the background of the control.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e) {
			
			// Background
			if (this.IsMouseOver) SolidColorBackgroundFill.Draw(e.Graphics, this.DisplayRectangle, WindowsColorScheme.WindowsClassic.BarButtonHotBack);
			else SolidColorBackgroundFill.Draw(e.Graphics, this.DisplayRectangle, SystemColors.Window);
			// Border is drawn on the full client area; the fill uses DisplayRectangle, one pixel
			// smaller.
			SimpleBorder.Draw(e.Graphics, this.ClientRectangle, SimpleBorderStyle.Simple, WindowsColorScheme.WindowsClassic.BarButtonHotBorder);

			// Image
			if ((this.SmartTag != null) && (this.SmartTag.Image != null))
				DrawingHelper.DrawImage(e.Graphics, this.SmartTag.Image, this.ClientRectangle.Left + 3, this.ClientRectangle.Top + 3, 1.0f, RotateFlipType.RotateNoneFlipNone);

			// Arrow
			if (this.isExpanded) {
				// Arrow is 7 pixels wide starting 9 from the right edge and 4 rows tall, centered
				// vertically.
				int arrowLeft = this.ClientRectangle.Right - 9;
				int arrowTop = this.ClientRectangle.Top + ((this.ClientRectangle.Height - 4) / 2);
				Pen pen = new Pen(WindowsColorScheme.WindowsClassic.BarButtonText);
				// One polyline zig-zags over rows of width 7, 5, 3 and 1 to draw a downward
				// triangle.
				e.Graphics.DrawLines(pen, new Point[] {
					new Point(arrowLeft + 0, arrowTop),
					new Point(arrowLeft + 6, arrowTop),
					new Point(arrowLeft + 5, arrowTop + 1),
					new Point(arrowLeft + 1, arrowTop + 1),
					new Point(arrowLeft + 2, arrowTop + 2),
					new Point(arrowLeft + 4, arrowTop + 2),
					new Point(arrowLeft + 3, arrowTop + 3)});
				pen.Dispose();
			}

		}

	}

}
