// Stands in for the vendor library's QuaneniaSoftware.WinUICore scroll bar (written from its callers in the syntax-editor control).
using System;
using System.Drawing;
using System.Windows.Forms;
using QuaneniaSoftware.ComponentModel;
using QuaneniaSoftware.WinUICore.Commands;

namespace QuaneniaSoftware.WinUICore {

	/// <summary>
	/// Draws the parts of a <see cref="ScrollBar"/>.
	/// </summary>
	public interface IScrollBarRenderer : IUIRenderer {
		void DrawScrollBarBackground(PaintEventArgs e, Rectangle bounds, ScrollBar scrollBar);
		void DrawScrollBarButton(PaintEventArgs e, Rectangle bounds, ScrollBarButton button);
		void DrawScrollBarThumb(PaintEventArgs e, Rectangle bounds, ScrollBarThumb thumb);
	}

	/// <summary>
	/// A scroll bar drawn by an <see cref="IScrollBarRenderer"/>: two arrow buttons, a barrel and a thumb.
	/// <see cref="Maximum"/> is the greatest value the scroll bar can take.
	/// </summary>
	public class ScrollBar : UIControl {

		private int minimum;
		private int maximum = 100;
		private int smallChange = 1;
		private int largeChange = 10;
		private int value;
		private Orientation orientation = Orientation.Vertical;
		private IScrollBarRenderer renderer;
		private ScrollBarButton decreaseButton;
		private ScrollBarButton increaseButton;
		private ScrollBarThumb thumb;
		private Command currentScrollCommand;
		private Timer repeatTimer;
		private bool thumbDragging;
		private int thumbDragOffset;

		public readonly Command DecreaseSmallCommand = new ScrollCommand();
		public readonly Command IncreaseSmallCommand = new ScrollCommand();
		public readonly Command DecreaseLargeCommand = new ScrollCommand();
		public readonly Command IncreaseLargeCommand = new ScrollCommand();

		public event EventHandler ValueChanged;
		public event EventHandler ThumbScrolling;
		public event EventHandler ThumbScrolled;

		private class ScrollCommand : Command {}

		public ScrollBar() {
			this.SetStyle(ControlStyles.Selectable, false);
			this.decreaseButton = new ScrollBarButton(this, new CommandLink(this.DecreaseSmallCommand, null));
			this.increaseButton = new ScrollBarButton(this, new CommandLink(this.IncreaseSmallCommand, null));
			this.thumb = new ScrollBarThumb(this);
			ILogicalTreeNode node = this;
			node.Children.Add(this.decreaseButton);
			node.Children.Add(this.increaseButton);
			node.Children.Add(this.thumb);
			this.repeatTimer = new Timer();
			this.repeatTimer.Interval = 50;
			this.repeatTimer.Tick += delegate { if (this.currentScrollCommand != null) this.Execute(this.currentScrollCommand); };
		}

		#region Properties

		public int Minimum {
			get { return this.minimum; }
			set { this.SetData(value, Math.Max(value, this.maximum), this.smallChange, this.largeChange, this.Enabled); }
		}

		public int Maximum {
			get { return this.maximum; }
			set { this.SetData(Math.Min(this.minimum, value), value, this.smallChange, this.largeChange, this.Enabled); }
		}

		public int SmallChange {
			get { return this.smallChange; }
			set { this.smallChange = Math.Max(1, value); }
		}

		public int LargeChange {
			get { return this.largeChange; }
			set { this.largeChange = Math.Max(1, value); this.Arrange(); this.Invalidate(); }
		}

		public int Value {
			get { return this.value; }
			set {
				value = Math.Max(this.minimum, Math.Min(this.maximum, value));
				if (this.value == value)
					return;
				this.value = value;
				this.Arrange();
				this.Invalidate();
				if (this.ValueChanged != null)
					this.ValueChanged(this, EventArgs.Empty);
			}
		}

		public Orientation Orientation {
			get { return this.orientation; }
			set { this.orientation = value; this.Arrange(); this.Invalidate(); }
		}

		public IScrollBarRenderer Renderer {
			get { return this.renderer; }
			set { this.renderer = value; this.Invalidate(); }
		}

		/// <summary>
		/// Gets the command that a held button or barrel press currently repeats.
		/// </summary>
		public Command CurrentScrollCommand {
			get { return this.currentScrollCommand; }
		}

		public Rectangle BarrelBeforeThumbBounds {
			get {
				Rectangle barrel = this.BarrelBounds;
				if (this.orientation == Orientation.Horizontal)
					return new Rectangle(barrel.Left, barrel.Top, Math.Max(0, this.thumb.Bounds.Left - barrel.Left), barrel.Height);
				return new Rectangle(barrel.Left, barrel.Top, barrel.Width, Math.Max(0, this.thumb.Bounds.Top - barrel.Top));
			}
		}

		public Rectangle BarrelAfterThumbBounds {
			get {
				Rectangle barrel = this.BarrelBounds;
				if (this.orientation == Orientation.Horizontal)
					return new Rectangle(this.thumb.Bounds.Right, barrel.Top, Math.Max(0, barrel.Right - this.thumb.Bounds.Right), barrel.Height);
				return new Rectangle(barrel.Left, this.thumb.Bounds.Bottom, barrel.Width, Math.Max(0, barrel.Bottom - this.thumb.Bounds.Bottom));
			}
		}

		private int ButtonExtent {
			get {
				Rectangle client = this.ClientRectangle;
				int length = (this.orientation == Orientation.Horizontal ? client.Width : client.Height);
				int extent = (this.orientation == Orientation.Horizontal ? SystemInformation.HorizontalScrollBarArrowWidth : SystemInformation.VerticalScrollBarArrowHeight);
				return Math.Min(extent, length / 2);
			}
		}

		private Rectangle BarrelBounds {
			get {
				Rectangle client = this.ClientRectangle;
				int button = this.ButtonExtent;
				if (this.orientation == Orientation.Horizontal)
					return new Rectangle(client.Left + button, client.Top, Math.Max(0, client.Width - 2 * button), client.Height);
				return new Rectangle(client.Left, client.Top + button, client.Width, Math.Max(0, client.Height - 2 * button));
			}
		}

		#endregion

		/// <summary>
		/// Sets the range, the changes and the enabled state at once.
		/// </summary>
		public void SetData(int minimum, int maximum, int smallChange, int largeChange, bool enabled) {
			this.minimum = minimum;
			this.maximum = Math.Max(minimum, maximum);
			this.smallChange = Math.Max(1, smallChange);
			this.largeChange = Math.Max(1, largeChange);
			this.Enabled = enabled;
			int newValue = Math.Max(this.minimum, Math.Min(this.maximum, this.value));
			bool changed = (newValue != this.value);
			this.value = newValue;
			this.Arrange();
			this.Invalidate();
			if (changed && (this.ValueChanged != null))
				this.ValueChanged(this, EventArgs.Empty);
		}

		/// <summary>
		/// Places the scroll bar in the bounds of its parent.
		/// </summary>
		public void Arrange(Rectangle bounds) {
			this.Bounds = bounds;
			this.Arrange();
		}

		protected override void ArrangeCore() {
			Rectangle client = this.ClientRectangle;
			int button = this.ButtonExtent;
			Rectangle barrel = this.BarrelBounds;
			int barrelLength = (this.orientation == Orientation.Horizontal ? barrel.Width : barrel.Height);
			int range = this.maximum - this.minimum;
			int thumbLength = (range <= 0 ? barrelLength : Math.Max(Math.Min(8, barrelLength), (int)((long)barrelLength * this.largeChange / (range + this.largeChange))));
			int thumbOffset = (range <= 0 ? 0 : (int)((long)(barrelLength - thumbLength) * (this.value - this.minimum) / range));
			if (this.orientation == Orientation.Horizontal) {
				this.decreaseButton.Arrange(new Rectangle(client.Left, client.Top, button, client.Height));
				this.increaseButton.Arrange(new Rectangle(client.Right - button, client.Top, button, client.Height));
				this.thumb.Arrange(new Rectangle(barrel.Left + thumbOffset, barrel.Top, thumbLength, barrel.Height));
			}
			else {
				this.decreaseButton.Arrange(new Rectangle(client.Left, client.Top, client.Width, button));
				this.increaseButton.Arrange(new Rectangle(client.Left, client.Bottom - button, client.Width, button));
				this.thumb.Arrange(new Rectangle(barrel.Left, barrel.Top + thumbOffset, barrel.Width, thumbLength));
			}
			this.thumb.Visibility = ((this.Enabled && (range > 0)) ? Visibility.Visible : Visibility.Collapsed);
		}

		protected override void OnRender(PaintEventArgs e) {
			if (this.renderer != null)
				this.renderer.DrawScrollBarBackground(e, this.ClientRectangle, this);
			else
				e.Graphics.FillRectangle(SystemBrushes.ScrollBar, this.ClientRectangle);
		}

		protected override void OnEnabledChanged(EventArgs e) {
			base.OnEnabledChanged(e);
			this.Arrange();
			this.Invalidate();
		}

		/// <summary>
		/// Performs one of the scroll commands.
		/// </summary>
		internal void Execute(Command command) {
			if (command == this.DecreaseSmallCommand)
				this.Value -= this.smallChange;
			else if (command == this.IncreaseSmallCommand)
				this.Value += this.smallChange;
			else if (command == this.DecreaseLargeCommand) {
				if (this.thumb.Bounds.Contains(this.PointToClient(Control.MousePosition)))
					return;
				this.Value -= this.largeChange;
			}
			else if (command == this.IncreaseLargeCommand) {
				if (this.thumb.Bounds.Contains(this.PointToClient(Control.MousePosition)))
					return;
				this.Value += this.largeChange;
			}
		}

		internal void StartScrollCommand(Command command) {
			this.currentScrollCommand = command;
			this.Execute(command);
			this.repeatTimer.Interval = 300;
			this.repeatTimer.Start();
			this.Invalidate();
		}

		private void StopScrollCommand() {
			this.repeatTimer.Stop();
			if (this.currentScrollCommand != null) {
				this.currentScrollCommand = null;
				this.Invalidate();
			}
		}

		protected override void OnMouseDown(MouseEventArgs e) {
			base.OnMouseDown(e);
			if ((!this.Enabled) || (e.Button != MouseButtons.Left))
				return;
			Point point = new Point(e.X, e.Y);
			if (this.thumb.Bounds.Contains(point)) {
				this.thumbDragging = true;
				this.thumbDragOffset = (this.orientation == Orientation.Horizontal ? point.X - this.thumb.Bounds.Left : point.Y - this.thumb.Bounds.Top);
				this.Capture = true;
			}
			else if (this.BarrelBeforeThumbBounds.Contains(point)) {
				this.Capture = true;
				this.StartScrollCommand(this.DecreaseLargeCommand);
			}
			else if (this.BarrelAfterThumbBounds.Contains(point)) {
				this.Capture = true;
				this.StartScrollCommand(this.IncreaseLargeCommand);
			}
		}

		protected override void OnMouseMove(MouseEventArgs e) {
			base.OnMouseMove(e);
			if (this.repeatTimer.Enabled)
				this.repeatTimer.Interval = 50;
			if (!this.thumbDragging)
				return;
			Rectangle barrel = this.BarrelBounds;
			int barrelLength = (this.orientation == Orientation.Horizontal ? barrel.Width : barrel.Height);
			int thumbLength = (this.orientation == Orientation.Horizontal ? this.thumb.Bounds.Width : this.thumb.Bounds.Height);
			int position = (this.orientation == Orientation.Horizontal ? e.X - barrel.Left : e.Y - barrel.Top) - this.thumbDragOffset;
			int free = Math.Max(1, barrelLength - thumbLength);
			int newValue = this.minimum + (int)Math.Round((double)Math.Max(0, Math.Min(free, position)) * (this.maximum - this.minimum) / free);
			if (newValue != this.value) {
				this.Value = newValue;
				if (this.ThumbScrolling != null)
					this.ThumbScrolling(this, EventArgs.Empty);
			}
		}

		protected override void OnMouseUp(MouseEventArgs e) {
			base.OnMouseUp(e);
			this.StopScrollCommand();
			if (this.thumbDragging) {
				this.thumbDragging = false;
				if (this.ThumbScrolled != null)
					this.ThumbScrolled(this, EventArgs.Empty);
			}
			this.Capture = false;
		}

		protected override void Dispose(bool disposing) {
			if (disposing)
				this.repeatTimer.Dispose();
			base.Dispose(disposing);
		}

	}

	/// <summary>
	/// An arrow button of a <see cref="ScrollBar"/>.
	/// </summary>
	public class ScrollBarButton : UIElement {

		private ScrollBar scrollBar;
		private CommandLink commandLink;
		private bool pressed;

		internal ScrollBarButton(ScrollBar scrollBar, CommandLink commandLink) {
			this.scrollBar = scrollBar;
			this.commandLink = commandLink;
		}

		public CommandLink CommandLink {
			get { return this.commandLink; }
		}

		public ScrollBar ScrollBar {
			get { return this.scrollBar; }
		}

		public UIElementDrawState GetDrawState() {
			UIElementDrawState state = UIElementDrawState.None;
			if (!this.scrollBar.Enabled)
				return UIElementDrawState.Disabled;
			if (this.pressed)
				state |= UIElementDrawState.Pressed;
			if (this.IsMouseDirectlyOver)
				state |= UIElementDrawState.MouseOver | UIElementDrawState.PrimaryMouseOver;
			return state;
		}

		protected override bool CaptureMouseWhenPressed {
			get { return true; }
		}

		protected override bool InvalidateOnMouseEvents {
			get { return true; }
		}

		protected override void OnMouseDown(MouseEventArgs e) {
			if ((!this.scrollBar.Enabled) || (e.Button != MouseButtons.Left))
				return;
			this.pressed = true;
			this.scrollBar.StartScrollCommand(this.commandLink.Command);
		}

		protected override void OnMouseUp(MouseEventArgs e) {
			this.pressed = false;
		}

		protected override void OnRender(PaintEventArgs e) {
			if (this.scrollBar.Renderer != null)
				this.scrollBar.Renderer.DrawScrollBarButton(e, this.Bounds, this);
			else
				ControlPaint.DrawScrollButton(e.Graphics, this.Bounds, (this.commandLink.Command == this.scrollBar.DecreaseSmallCommand ? (this.scrollBar.Orientation == Orientation.Horizontal ? ScrollButton.Left : ScrollButton.Up) : (this.scrollBar.Orientation == Orientation.Horizontal ? ScrollButton.Right : ScrollButton.Down)), ButtonState.Normal);
		}

	}

	/// <summary>
	/// The thumb of a <see cref="ScrollBar"/>.
	/// </summary>
	public class ScrollBarThumb : UIElement {

		private ScrollBar scrollBar;

		internal ScrollBarThumb(ScrollBar scrollBar) {
			this.scrollBar = scrollBar;
		}

		public ScrollBar ScrollBar {
			get { return this.scrollBar; }
		}

		public UIElementDrawState GetDrawState() {
			if (!this.scrollBar.Enabled)
				return UIElementDrawState.Disabled;
			return (this.IsMouseDirectlyOver ? UIElementDrawState.MouseOver | UIElementDrawState.PrimaryMouseOver : UIElementDrawState.None);
		}

		protected override void OnRender(PaintEventArgs e) {
			if (this.scrollBar.Renderer != null)
				this.scrollBar.Renderer.DrawScrollBarThumb(e, this.Bounds, this);
			else
				ControlPaint.DrawButton(e.Graphics, this.Bounds, ButtonState.Normal);
		}

	}

}
