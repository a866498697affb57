using System;
using System.Drawing;
using System.Windows.Forms;
using QuaneniaSoftware.ComponentModel;
using QuaneniaSoftware.Drawing;
using QuaneniaSoftware.WinUICore;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Represents an editor view button link.
	/// </summary>
	public class EditorViewButtonLink : UIElement {

		// Fields
		private EditorViewButtonCommand command;
		/// <summary>
		/// True only while a popup button's click handler runs, so that GetDrawState reports Hot
		/// and Pressed during that call.
		/// </summary>
		private bool isPressed;
		private Sides location;
		
		/// <summary>
		/// Initializes a new instance of the <see cref="EditorViewButtonLink"/> class.
		/// </summary>
		/// <param name="command">The <see cref="EditorViewButtonCommand"/> associated with the link.</param>
		/// <param name="location">The <see cref="Sides"/> member indicating the button link's location.</param>
		internal EditorViewButtonLink(EditorViewButtonCommand command, Sides location) {
			this.command = command;
			this.location = location;
		}

		/// <summary>
		/// Gets or sets whether the link is visible.
		/// </summary>
		internal bool Visible {
			get {
				return (this.Visibility == Visibility.Visible);
			}
			set {
				this.Visibility = (value ? Visibility.Visible : Visibility.Collapsed);
			}
		}
		
		/// <summary>
		/// Gets the button's associated command.
		/// </summary>
		public EditorViewButtonCommand Command {
			get {
				return this.command;
			}
		}
		
		/// <summary>
		/// Gets the current drawing state of the button.
		/// </summary>
		public UIElementDrawState GetDrawState() {
			// Flags add up. A disabled or checked button still gains Hot and Pressed from mouse
			// state.
			UIElementDrawState state = UIElementDrawState.None;
			if (!this.command.Enabled)
				state |= UIElementDrawState.Disabled;
			if (this.command.Checked)
				state |= UIElementDrawState.Selected;

			// If the mouse is over, add the Hot state
			if (this.isPressed || this.IsMouseDirectlyOver)
				state |= UIElementDrawState.Hot;

			// If the mouse is captured, add the Pressed state
			if (this.isPressed || this.IsMouseCaptured)
				state |= UIElementDrawState.Pressed;

			return state;
		}
		
		/// <summary>
		/// Gets a value indicating whether the <see cref="UIElement"/> should cause invalidation when any of the mouse events are raised.
		/// </summary>
		protected override bool InvalidateOnMouseEvents { 
			get { return true; } 
		}
		
		/// <summary>
		/// Gets a <see cref="Sides"/> member indicating the button link's location.
		/// </summary>
		public Sides Location {
			get { return this.location; }
		}

		/// <summary>
		/// Measures the element to get its projected desired size.
		/// </summary>
		/// <param name="g">The <see cref="Graphics"/> instance used to help measure the element.</param>
		/// <param name="availableSize">The available size.</param>
		/// <returns>The desired <see cref="Size"/>.</returns>
		protected override Size MeasureCore(Graphics g, Size availableSize) {
			Sides location = this.location;
			// Top and bottom links are squares sized to the horizontal scrollbar height, and side
			// links are squares sized to the vertical scrollbar width. availableSize is ignored.
			if ((location == Sides.Bottom) || (location == Sides.Top))
				return new Size(SystemInformation.HorizontalScrollBarHeight, SystemInformation.HorizontalScrollBarHeight);
			else
				return new Size(SystemInformation.VerticalScrollBarWidth, SystemInformation.VerticalScrollBarWidth);
		}
		
		/// <summary>
		/// Raises the <see cref="UIElement.MouseDown"/> event.
		/// </summary>
		/// <param name="e">A <see cref="MouseEventArgs"/> that contains the event data.</param>
		protected override void OnMouseDown(MouseEventArgs e) {
			// An enabled popup button fires its click on a left press inside its bounds, without
			// capturing the mouse. Every other press captures, so the release is delivered to this
			// link.
			if ((this.command.IsPopupButton) && (e.Button == MouseButtons.Left)) {
				if ((this.Bounds.Contains(e.X, e.Y)) && (this.command.Enabled)) {
					try {
						this.isPressed = true;

						// Make sure the SyntaxEditor comes awake since we're wanting something to happen.
						this.View.SyntaxEditor.ResumePainting();

						this.View.SyntaxEditor.OnViewButtonLinkClicked(new EditorViewButtonLinkEventArgs(this));
					}
					finally {
						// Reset in finally so the button does not stay drawn as pressed if the
						// click handler throws.
						this.isPressed = false;
					}
				}
				else
					this.CaptureMouse();
			}
			else
				this.CaptureMouse();
			base.OnMouseDown(e);
		}
		
		/// <summary>
		/// Raises the <see cref="UIElement.MouseUp"/> event.
		/// </summary>
		/// <param name="e">A <see cref="MouseEventArgs"/> that contains the event data.</param>
		protected override void OnMouseUp(MouseEventArgs e) {
			// Taken before base.OnMouseUp runs, so the check below sees the hover and capture
			// flags as they were during the press.
			UIElementDrawState state = this.GetDrawState();
			base.OnMouseUp(e);

			if (!this.command.IsPopupButton) {
				if (e.Button == MouseButtons.Left) {
					if (this.Bounds.Contains(e.X, e.Y)) {
						// A click needs both Hot and Pressed, meaning the press began on this link
						// and the release is still over it. Popup buttons are skipped because they
						// already fired on mouse down.
						if ((this.command.Enabled) && ((state & (UIElementDrawState.Hot | UIElementDrawState.Pressed)) == (UIElementDrawState.Hot | UIElementDrawState.Pressed)))
							this.View.SyntaxEditor.OnViewButtonLinkClicked(new EditorViewButtonLinkEventArgs(this));
					}
				}
			}
		}
		
		/// <summary>
		/// Raises the <see cref="UIElement.Render"/> event.
		/// </summary>
		/// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
		protected override void OnRender(PaintEventArgs e) {
			if (this.Bounds.IntersectsWith(e.ClipRectangle)) {
				this.View.SyntaxEditor.RendererResolved.DrawEditorViewButtonLinkBackground(e, this.Bounds, this);
				this.command.OnRenderLinkForeground(e, this);
			}
		}
		
		/// <summary>
		/// Gets the parent <see cref="EditorView"/>.
		/// </summary>
		public EditorView View {
			// Null while the link is not inside an EditorView. The mouse and render handlers
			// dereference it, so they require a parent view.
			get { return (this.Parent as EditorView); }
		}
	}
}
