// Stands in for the vendor library's QuaneniaSoftware.WinUICore.UIControl (written from its callers in the syntax-editor control).
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using QuaneniaSoftware.ComponentModel;

namespace QuaneniaSoftware.WinUICore {

	/// <summary>
	/// A control that hosts a tree of lightweight <see cref="UIElement"/> children: it arranges them, paints them
	/// and routes mouse input and cursors to them.
	/// </summary>
	public class UIControl : Control, IUIElement {

		private IList children;
		private Size desiredSize;
		private ILogicalTreeNode parentNode;
		private int paintSuspendCount;
		private UIElement capturedElement;
		private UIElement mouseOverElement;
		private UIElement pressedElement;
		private bool mouseDownCaptured;
		private MouseButtons lastMouseUpButton;

		/// <summary>
		/// Gets the button of the last mouse-up.
		/// </summary>
		protected MouseButtons LastMouseUpButton {
			get { return this.lastMouseUpButton; }
		}

		/// <summary>
		/// Gets the modifier keys that are down.
		/// </summary>
		public new Keys ModifierKeys {
			get { return Control.ModifierKeys; }
		}

		/// <summary>
		/// Gets the mouse position in screen coordinates.
		/// </summary>
		public new Point MousePosition {
			get { return Control.MousePosition; }
		}

		public UIControl() {
			this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
		}

		#region Element tree

		IList ILogicalTreeNode.Children {
			get {
				if (this.children == null)
					this.children = this.CreateChildren();
				return this.children;
			}
		}

		ILogicalTreeNode ILogicalTreeNode.Parent {
			get { return this.parentNode; }
			set { this.parentNode = value; }
		}

		protected virtual IList CreateChildren() {
			return new UIElementCollection(this);
		}

		Rectangle IUIElement.Bounds {
			get { return this.Bounds; }
		}

		Size IUIElement.DesiredSize {
			get { return this.desiredSize; }
		}

		Visibility IUIElement.Visibility {
			get { return (this.Visible ? Visibility.Visible : Visibility.Collapsed); }
			set { this.Visible = (value == Visibility.Visible); }
		}

		void IUIElement.Arrange(Rectangle bounds) {
			this.Bounds = bounds;
			this.Arrange();
		}

		void IUIElement.Measure(Graphics g, Size availableSize) {
			this.desiredSize = this.MeasureCore(g, availableSize);
		}

		PointHitTestResult IUIElement.HitTest(PointHitTestParameters parameters) {
			return UIElementHelper.HitTest(((ILogicalTreeNode)this).Children, parameters.Point);
		}

		/// <summary>
		/// Lays out the children in the client area.
		/// </summary>
		public void Arrange() {
			if (this.IsDisposed)
				return;
			this.ArrangeCore();
		}

		protected virtual void ArrangeCore() {}

		protected virtual Size MeasureCore(Graphics g, Size availableSize) {
			return this.Size;
		}

		public virtual Cursor GetCursor(Point point) {
			return null;
		}

		internal UIElement CapturedElement {
			get { return this.capturedElement; }
			set {
				this.capturedElement = value;
				this.Capture = (value != null) || this.mouseDownCaptured;
			}
		}

		internal UIElement MouseOverElement {
			get { return this.mouseOverElement; }
			set { this.mouseOverElement = value; }
		}

		protected virtual bool CaptureMouseWhenPressed {
			get { return false; }
		}

		#endregion

		#region Invalidation and painting

		/// <summary>
		/// Invalidates the control; <see cref="InvalidationTypes.Arrange"/> lays out the children again first.
		/// </summary>
		public void Invalidate(InvalidationLevels levels, InvalidationTypes types) {
			if ((types & (InvalidationTypes.Arrange | InvalidationTypes.AffectsSize)) != 0)
				this.Arrange();
			this.Invalidate();
		}

		/// <summary>
		/// Stops painting until <see cref="ResumePainting"/> is called as often.
		/// </summary>
		public void SuspendPainting() {
			this.paintSuspendCount++;
		}

		public void ResumePainting() {
			if (this.paintSuspendCount > 0)
				this.paintSuspendCount--;
			if (this.paintSuspendCount == 0)
				this.Invalidate();
		}

		public bool IsPaintingSuspended {
			get { return this.paintSuspendCount > 0; }
		}

		/// <summary>
		/// Paints the control and its children.
		/// </summary>
		public void Render(PaintEventArgs e) {
			this.OnRender(e);
			UIElementHelper.RenderChildren(((ILogicalTreeNode)this).Children, e);
		}

		protected virtual void OnRender(PaintEventArgs e) {}

		protected override void OnPaint(PaintEventArgs e) {
			if (this.paintSuspendCount > 0)
				return;
			this.Render(e);
			base.OnPaint(e);
		}

		protected override void OnResize(EventArgs e) {
			base.OnResize(e);
			this.Arrange();
			this.Invalidate();
		}

		#endregion

		#region Mouse routing

		private UIElement ElementAt(Point point) {
			return ((IUIElement)this).HitTest(new PointHitTestParameters(point)).Element as UIElement;
		}

		private void UpdateCursor(Point point) {
			Cursor cursor = this.GetCursor(point);
			if (cursor == null) {
				UIElement element = this.capturedElement ?? this.ElementAt(point);
				while ((cursor == null) && (element != null)) {
					cursor = element.GetCursor(point);
					UIElement child = ((IUIElement)element).HitTest(new PointHitTestParameters(point)).Element as UIElement;
					element = child;
				}
			}
			base.Cursor = (cursor ?? this.Cursor);
		}

		protected override void OnMouseDown(MouseEventArgs e) {
			base.OnMouseDown(e);
			UIElement element = this.capturedElement ?? this.ElementAt(new Point(e.X, e.Y));
			this.pressedElement = element;
			if (this.CaptureMouseWhenPressed) {
				this.mouseDownCaptured = true;
				this.Capture = true;
			}
			if (element != null)
				element.RaiseMouseDown(e);
		}

		protected override void OnMouseMove(MouseEventArgs e) {
			base.OnMouseMove(e);
			Point point = new Point(e.X, e.Y);
			UIElement element = this.capturedElement;
			if (element == null) {
				element = this.ElementAt(point);
				if ((element != this.mouseOverElement) && (this.mouseOverElement != null))
					this.mouseOverElement.RaiseMouseLeave(e);
			}
			if (element != null)
				element.RaiseMouseMove(e);
			this.UpdateCursor(point);
		}

		protected override void OnMouseUp(MouseEventArgs e) {
			this.lastMouseUpButton = e.Button;
			base.OnMouseUp(e);
			UIElement element = this.capturedElement ?? this.pressedElement ?? this.ElementAt(new Point(e.X, e.Y));
			this.pressedElement = null;
			this.mouseDownCaptured = false;
			if (element != null)
				element.RaiseMouseUp(e);
			if (this.capturedElement == null)
				this.Capture = false;
		}

		protected override void OnMouseHover(EventArgs e) {
			base.OnMouseHover(e);
			Point point = this.PointToClient(Control.MousePosition);
			UIElement element = this.capturedElement ?? this.ElementAt(point);
			if (element != null)
				element.RaiseMouseHover(new MouseEventArgs(Control.MouseButtons, 0, point.X, point.Y, 0));
			this.ResetMouseEventArgs();
		}

		protected override void OnMouseLeave(EventArgs e) {
			base.OnMouseLeave(e);
			if ((this.mouseOverElement != null) && (this.capturedElement == null)) {
				Point point = this.PointToClient(Control.MousePosition);
				this.mouseOverElement.RaiseMouseLeave(new MouseEventArgs(MouseButtons.None, 0, point.X, point.Y, 0));
			}
		}

		protected override void OnDoubleClick(EventArgs e) {
			base.OnDoubleClick(e);
			Point point = this.PointToClient(Control.MousePosition);
			UIElement element = this.capturedElement ?? this.ElementAt(point);
			if (element != null)
				element.RaiseDoubleClick(new MouseEventArgs(Control.MouseButtons, 2, point.X, point.Y, 0));
		}

		protected override void OnMouseCaptureChanged(EventArgs e) {
			base.OnMouseCaptureChanged(e);
			if ((!this.Capture) && (this.capturedElement != null))
				this.capturedElement = null;
		}

		#endregion

		protected override void Dispose(bool disposing) {
			if (disposing && (this.children != null)) {
				foreach (object child in this.children) {
					IDisposable disposable = child as IDisposable;
					if (disposable != null)
						disposable.Dispose();
				}
			}
			base.Dispose(disposing);
		}

	}

}
