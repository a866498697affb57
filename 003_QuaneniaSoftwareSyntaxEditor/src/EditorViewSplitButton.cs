using System.Drawing;
using System.Windows.Forms;
using QuaneniaSoftware.ComponentModel;
using QuaneniaSoftware.Drawing;
using QuaneniaSoftware.WinUICore;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a split button UI element.
	/// </summary>
	internal class EditorViewSplitButton : UIElement {

		private Orientation orientation;
	
		/// <summary>
		/// Initializes a new instance of the <see cref="EditorViewSplitButton"/> class.
		/// </summary>
		/// <param name="orientation">An <see cref="Orientation"/> member identifying the split's orientation.</param>
		public EditorViewSplitButton(Orientation orientation) {
			this.orientation = orientation;
		}
		
		/// <summary>
		/// Gets or sets whether the button is visible.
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
		/// When overridden in a derived class, gets a value indicating whether the <see cref="UIElement"/> should capture all mouse events while the left button has been pressed.
		/// </summary>
		protected override bool CaptureMouseWhenPressed { 
			// Capture keeps move and up events coming to this button while the drag goes past its
			// bounds, which the splitter drag depends on.
			get { return true; } 
		}
		
		/// <summary>
		/// Gets the parent <see cref="EditorView"/> instance.
		/// </summary>
		public EditorView EditorView {
			get { return (this.Parent as EditorView); }
		}
		
		/// <summary>
		/// Retrieves the cursor that should be displayed for a specified <see cref="Point"/>.
		/// </summary>
		/// <param name="point">The current point being tested.</param>
		/// <returns>A <see cref="Cursor"/> instance representing the cursor to display.</returns>
		public override Cursor GetCursor(Point point) {
			// Horizontal uses the up-down HSplit cursor, which fits OnDoubleClick setting
			// HorizontalSplitPosition from the client height.
			if (this.orientation == Orientation.Horizontal)
				return Cursors.HSplit;
			else
				return Cursors.VSplit;
		}
		
		/// <summary>
		/// Measures the element to get its projected desired size.
		/// </summary>
		/// <param name="g">The <see cref="Graphics"/> instance used to help measure the element.</param>
		/// <param name="availableSize">The available size.</param>
		/// <returns>The desired <see cref="Size"/>.</returns>
		protected override Size MeasureCore(Graphics g, Size availableSize) {
			// Takes all the space offered, so the parent layout alone decides the button's size.
			return availableSize;
		}
		
		/// <summary>
		/// Raises the <see cref="UIElement.DoubleClick"/> event.
		/// </summary>
		/// <param name="e">A <see cref="MouseEventArgs"/> that contains the event data.</param>
		protected override void OnDoubleClick(MouseEventArgs e) {
			if (e.Button == MouseButtons.Left) {
				// Double-click centres the split. For example, a client area 600 pixels high puts
				// the horizontal split at 300. Odd sizes round down.
				if (this.orientation == Orientation.Horizontal)
					this.EditorView.SyntaxEditor.HorizontalSplitPosition = this.EditorView.SyntaxEditor.ClientRectangle.Height / 2;
				else
					this.EditorView.SyntaxEditor.VerticalSplitPosition = this.EditorView.SyntaxEditor.ClientRectangle.Width / 2;
			}
			base.OnDoubleClick(e);
		}
		
		/// <summary>
		/// Raises the <see cref="UIElement.MouseDown"/> event.
		/// </summary>
		/// <param name="e">A <see cref="MouseEventArgs"/> that contains the event data.</param>
		protected override void OnMouseDown(MouseEventArgs e) {
			// Exactly one of the two flags is true, chosen by orientation. The start point is
			// passed in the event's own coordinates, while moves below are passed in screen
			// coordinates.
			this.EditorView.SyntaxEditor.SplitterResizeInitialize((this.orientation == Orientation.Horizontal), (this.orientation == Orientation.Vertical), e.X, e.Y);
			base.OnMouseDown(e);
		}
		
		/// <summary>
		/// Raises the <see cref="UIElement.MouseMove"/> event.
		/// </summary>
		/// <param name="e">A <see cref="MouseEventArgs"/> that contains the event data.</param>
		protected override void OnMouseMove(MouseEventArgs e) {
			// Moves do nothing extra here unless a resize is in progress.
			if (this.EditorView.SyntaxEditor.SplitterResizing) {
				// Converted using the editor's PointToScreen, which treats e.X and e.Y as relative
				// to the editor's client area.
				Point point = this.EditorView.SyntaxEditor.PointToScreen(new Point(e.X, e.Y));
				this.EditorView.SyntaxEditor.SplitterResizeMouseMove(point.X, point.Y);
			}
			base.OnMouseMove(e);
		}
		
		/// <summary>
		/// Raises the <see cref="UIElement.MouseUp"/> event.
		/// </summary>
		/// <param name="e">A <see cref="MouseEventArgs"/> that contains the event data.</param>
		protected override void OnMouseUp(MouseEventArgs e) {
			// Ends the resize on every mouse up, whichever button was released.
			this.EditorView.SyntaxEditor.SplitterResizeTerminate(false);
			base.OnMouseUp(e);
		}
		
		/// <summary>
		/// Raises the <see cref="UIElement.Render"/> event.
		/// </summary>
		/// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
		protected override void OnRender(PaintEventArgs e) {
			// Skips drawing when the button lies outside the area being repainted.
			if (this.Bounds.IntersectsWith(e.ClipRectangle))
				this.EditorView.SyntaxEditor.RendererResolved.DrawEditorViewSplitButton(e, this.Bounds, this.EditorView, this.orientation);
		}

		/// <summary>
		/// Gets an <see cref="Orientation"/> member identifying the split's orientation.
		/// </summary>
		public Orientation Orientation {
			get { return this.orientation; }
		}
	}
}
