using System.Windows.Forms;
using QuaneniaSoftware.ComponentModel;
using QuaneniaSoftware.Drawing;
using QuaneniaSoftware.WinUICore;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a scrollbar block UI element.
	/// </summary>
	internal class EditorViewScrollBarBlock : UIElement {
		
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
		/// Gets the parent <see cref="EditorView"/> instance.
		/// </summary>
		public EditorView EditorView {
			// Null when the block is not inside an EditorView. OnRender requires a parent view.
			get { return (this.Parent as EditorView); }
		}
		
		/// <summary>
		/// Raises the <see cref="UIElement.Render"/> event.
		/// </summary>
		/// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
		protected override void OnRender(PaintEventArgs e) {
			// Skips drawing when the block lies outside the area being repainted.
			if (this.Bounds.IntersectsWith(e.ClipRectangle))
				this.EditorView.SyntaxEditor.RendererResolved.DrawScrollBarBlockBackground(e, this.Bounds, this.EditorView);
		}
	}
}
