// Stands in for the vendor library's QuaneniaSoftware.WinUICore element tree (written from its callers in the syntax-editor control).
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using QuaneniaSoftware.ComponentModel;

namespace QuaneniaSoftware.WinUICore {

	/// <summary>
	/// An element of the lightweight element tree that a <see cref="UIControl"/> lays out, paints and routes mouse input to.
	/// </summary>
	public interface IUIElement : ILogicalTreeNode {
		Rectangle Bounds { get; }
		Size DesiredSize { get; }
		Visibility Visibility { get; set; }
		void Arrange(Rectangle bounds);
		void Measure(Graphics g, Size availableSize);
		void Render(PaintEventArgs e);
		PointHitTestResult HitTest(PointHitTestParameters parameters);
		Cursor GetCursor(Point point);
	}

	/// <summary>
	/// The parameters of a hit test at a point.
	/// </summary>
	public class PointHitTestParameters {

		private Point point;

		public PointHitTestParameters(Point point) {
			this.point = point;
		}

		public Point Point {
			get { return this.point; }
		}

	}

	/// <summary>
	/// The result of a hit test: the child element that was hit, or null.
	/// </summary>
	public class HitTestResult {

		private IUIElement element;

		public HitTestResult(IUIElement element) {
			this.element = element;
		}

		public IUIElement Element {
			get { return this.element; }
		}

	}

	/// <summary>
	/// The result of a hit test at a point.
	/// </summary>
	public class PointHitTestResult : HitTestResult {

		private Point point;

		public PointHitTestResult(IUIElement element, Point point) : base(element) {
			this.point = point;
		}

		public Point Point {
			get { return this.point; }
		}

	}

	/// <summary>
	/// The children of an element; sets their parent.
	/// </summary>
	public class UIElementCollection : LogicalTreeNodeCollection {

		public UIElementCollection(IUIElement owner) : base(owner) {}

		public int Add(IUIElement element) {
			return this.AddCore(element);
		}

		public void Remove(IUIElement element) {
			this.RemoveCore(element);
		}

	}

	/// <summary>
	/// Helpers shared by <see cref="UIElement"/> and <see cref="UIControl"/>.
	/// </summary>
	internal static class UIElementHelper {

		internal static UIControl FindControl(ILogicalTreeNode node) {
			while (node != null) {
				UIControl control = node as UIControl;
				if (control != null)
					return control;
				node = node.Parent;
			}
			return null;
		}

		internal static PointHitTestResult HitTest(IList children, Point point) {
			if (children != null) {
				for (int index = children.Count - 1; index >= 0; index--) {
					IUIElement element = children[index] as IUIElement;
					if ((element != null) && (element.Visibility == Visibility.Visible) && element.Bounds.Contains(point))
						return new PointHitTestResult(element, point);
				}
			}
			return new PointHitTestResult(null, point);
		}

		internal static void RenderChildren(IList children, PaintEventArgs e) {
			if (children == null)
				return;
			foreach (object child in children) {
				IUIElement element = child as IUIElement;
				if ((element != null) && (element.Visibility == Visibility.Visible) && element.Bounds.IntersectsWith(e.ClipRectangle)) {
					System.Drawing.Drawing2D.GraphicsState state = e.Graphics.Save();
					try {
						element.Render(e);
					}
					finally {
						e.Graphics.Restore(state);
					}
				}
			}
		}

	}

	/// <summary>
	/// A lightweight element that lives inside a <see cref="UIControl"/>: it has bounds, children, paints itself and takes mouse input.
	/// </summary>
	public class UIElement : DisposableObject, IUIElement {

		private Rectangle bounds;
		private IList children;
		private Size desiredSize;
		private ILogicalTreeNode parent;
		private Visibility visibility = Visibility.Visible;
		private UIElement mouseOverChild;
		private UIElement pressedChild;

		public Rectangle Bounds {
			get { return this.bounds; }
		}

		public Size DesiredSize {
			get { return this.desiredSize; }
		}

		public Visibility Visibility {
			get { return this.visibility; }
			set {
				if (this.visibility == value)
					return;
				this.visibility = value;
				this.Invalidate();
			}
		}

		IList ILogicalTreeNode.Children {
			get {
				if (this.children == null)
					this.children = this.CreateChildren();
				return this.children;
			}
		}

		public IList Children {
			get { return ((ILogicalTreeNode)this).Children; }
		}

		public ILogicalTreeNode Parent {
			get { return this.parent; }
			set { this.parent = value; }
		}

		protected virtual IList CreateChildren() {
			return new UIElementCollection(this);
		}

		public void Arrange(Rectangle bounds) {
			this.bounds = bounds;
			this.ArrangeCore();
		}

		protected virtual void ArrangeCore() {}

		public void Measure(Graphics g, Size availableSize) {
			this.desiredSize = this.MeasureCore(g, availableSize);
		}

		protected virtual Size MeasureCore(Graphics g, Size availableSize) {
			return Size.Empty;
		}

		public void Render(PaintEventArgs e) {
			if (this.visibility != Visibility.Visible)
				return;
			this.OnRender(e);
			UIElementHelper.RenderChildren(this.children, e);
		}

		protected virtual void OnRender(PaintEventArgs e) {}

		public virtual Cursor GetCursor(Point point) {
			return null;
		}

		PointHitTestResult IUIElement.HitTest(PointHitTestParameters parameters) {
			return UIElementHelper.HitTest(this.children, parameters.Point);
		}

		/// <summary>
		/// Gets the <see cref="UIControl"/> that hosts this element.
		/// </summary>
		protected UIControl Control {
			get { return UIElementHelper.FindControl(this.parent); }
		}

		public void Invalidate() {
			this.Invalidate(this.bounds);
		}

		public void Invalidate(Rectangle bounds) {
			UIControl control = this.Control;
			if ((control != null) && (!control.IsDisposed))
				control.Invalidate(bounds);
		}

		protected virtual bool CaptureMouseWhenPressed {
			get { return false; }
		}

		protected virtual bool InvalidateOnMouseEvents {
			get { return false; }
		}

		public void CaptureMouse() {
			UIControl control = this.Control;
			if (control != null)
				control.CapturedElement = this;
		}

		public void ReleaseMouseCapture() {
			UIControl control = this.Control;
			if ((control != null) && (control.CapturedElement == this))
				control.CapturedElement = null;
		}

		public bool IsMouseCaptured {
			get {
				UIControl control = this.Control;
				return (control != null) && (control.CapturedElement == this);
			}
		}

		public bool IsMouseDirectlyOver {
			get {
				UIControl control = this.Control;
				return (control != null) && (control.MouseOverElement == this);
			}
		}

		private UIElement ChildAt(Point point) {
			return ((IUIElement)this).HitTest(new PointHitTestParameters(point)).Element as UIElement;
		}

		protected virtual void OnMouseDown(MouseEventArgs e) {
			UIElement child = this.ChildAt(new Point(e.X, e.Y));
			if (child != null) {
				this.pressedChild = child;
				child.RaiseMouseDown(e);
			}
		}

		protected virtual void OnMouseMove(MouseEventArgs e) {
			UIElement child = this.ChildAt(new Point(e.X, e.Y));
			if (child != this.mouseOverChild) {
				if (this.mouseOverChild != null)
					this.mouseOverChild.RaiseMouseLeave(e);
				this.mouseOverChild = child;
			}
			if (child != null)
				child.RaiseMouseMove(e);
		}

		protected virtual void OnMouseUp(MouseEventArgs e) {
			UIElement child = this.pressedChild ?? this.ChildAt(new Point(e.X, e.Y));
			this.pressedChild = null;
			if (child != null)
				child.RaiseMouseUp(e);
		}

		protected virtual void OnMouseHover(MouseEventArgs e) {
			if (this.mouseOverChild != null)
				this.mouseOverChild.RaiseMouseHover(e);
		}

		protected virtual void OnMouseLeave(MouseEventArgs e) {
			if (this.mouseOverChild != null) {
				this.mouseOverChild.RaiseMouseLeave(e);
				this.mouseOverChild = null;
			}
		}

		protected virtual void OnDoubleClick(MouseEventArgs e) {
			UIElement child = this.ChildAt(new Point(e.X, e.Y));
			if (child != null)
				child.RaiseDoubleClick(e);
		}

		internal void RaiseMouseDown(MouseEventArgs e) {
			if (this.CaptureMouseWhenPressed)
				this.CaptureMouse();
			this.OnMouseDown(e);
			if (this.InvalidateOnMouseEvents)
				this.Invalidate();
		}

		internal void RaiseMouseMove(MouseEventArgs e) {
			UIControl control = this.Control;
			if ((control != null) && (control.CapturedElement == null) && (control.MouseOverElement != this)) {
				control.MouseOverElement = this;
				if (this.InvalidateOnMouseEvents)
					this.Invalidate();
			}
			this.OnMouseMove(e);
		}

		internal void RaiseMouseUp(MouseEventArgs e) {
			this.OnMouseUp(e);
			if (this.CaptureMouseWhenPressed)
				this.ReleaseMouseCapture();
			if (this.InvalidateOnMouseEvents)
				this.Invalidate();
		}

		internal void RaiseMouseHover(MouseEventArgs e) {
			this.OnMouseHover(e);
		}

		internal void RaiseMouseLeave(MouseEventArgs e) {
			UIControl control = this.Control;
			if ((control != null) && (control.MouseOverElement == this))
				control.MouseOverElement = null;
			this.OnMouseLeave(e);
			if (this.InvalidateOnMouseEvents)
				this.Invalidate();
		}

		internal void RaiseDoubleClick(MouseEventArgs e) {
			this.OnDoubleClick(e);
		}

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
