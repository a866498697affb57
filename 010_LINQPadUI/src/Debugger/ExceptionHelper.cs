/*
 * Draggable notice box reporting an exception, coloured by whether it was unhandled, with a close
 * button calling onHide and a link calling onViewDetails. Left-button dragging moves it across its
 * Canvas parent and calls onMoved after each step.
 */
namespace LINQPad.UI.Debugger;

class ExceptionHelper : Border
{
	Action _onMoved;
	
	public ExceptionHelper(string text, bool unhandled, Action onViewDetails, Action onHide, Action onMoved)
	{
		_onMoved    = onMoved;
		this.BindToTheme(BackgroundProperty, unhandled ? "UnhandledExceptionBackground" : "FirstChanceExceptionBackground");
		this.BindToTheme(BorderBrushProperty, unhandled ? "RedTextBrush" : "BlueTextBrush");
		BorderThickness = new Thickness(1);
		CornerRadius    = ThemerX.WindowCornerRadius;
		
		Cursor = Cursors.ScrollAll;

		var btnClose = new ToolButton(WpfImages.Close.ToImage(16), false, 2)
			{
				Cursor = Cursors.Arrow,
				HorizontalAlignment = HorizontalAlignment.Right,
				VerticalAlignment = VerticalAlignment.Top
			}.SetToolTip("Close").SetDock(Dock.Right);

		Child = new StackPanel { Margin = new Thickness(2) }.AddChildren(
			new DockPanel().AddChildren(
				btnClose,
				new TextBlock { Text = "A " }.BindToTheme(TextBlock.ForegroundProperty, "ControlTextBrush")
					.SetMargin(4, 4, 5, 0)
					.AddChildren(new Run(text) { FontWeight = FontWeights.Bold }, new Run(unhandled ? " was unhandled." : " was thrown."))),
			new StackPanel { Margin = new Thickness(4, 3, 4, 0) }.AddChildren(
				new WpfLinkLabel(onViewDetails) { Text = "View details" }.SetMargin(null, null, null, 7),
				$"{AllCommands.Execute.GetGestureString()} to continue.\n{AllCommands.ExecuteWithoutDebugger.GetGestureString()} to continue without debugger."
					.ToTextBlock(true, false, 1.4, false)));

		btnClose.Click += (_, _) => onHide();
	}
	
	/// <summary>
	/// Offset from the box's top-left corner to the pointer, relative to Parent. It is non-null
	/// only while a drag is in progress.
	/// </summary>
	Point? _mouseDragOffset = null;
	
	protected override void OnMouseDown(MouseButtonEventArgs e)
	{
		if (e.LeftButton == MouseButtonState.Pressed && !_mouseDragOffset.HasValue)
		{
			var mousePos = e.GetPosition((IInputElement)Parent);
			// Reads Canvas.Left and Canvas.Top, so both must be set. For example, a pointer at
			// (150, 80) with Left 100 and Top 60 gives an offset of (50, 20).
			_mouseDragOffset = new Point(mousePos.X - (double)GetValue(Canvas.LeftProperty), mousePos.Y - (double)GetValue(Canvas.TopProperty));
			// Capture keeps move and up events arriving if the pointer leaves the box mid-drag.
			this.CaptureMouse();
		}
		
		base.OnMouseDown(e);
	}

	protected override void OnMouseUp(MouseButtonEventArgs e)
	{
		if (_mouseDragOffset.HasValue)
		{
			_mouseDragOffset = null;
			this.ReleaseMouseCapture();
		}
		
		base.OnMouseUp(e);
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		if (e.LeftButton == MouseButtonState.Pressed && _mouseDragOffset.HasValue)
		{
			var mousePos = e.GetPosition((IInputElement)Parent);
			mousePos.X -= _mouseDragOffset.Value.X;
			mousePos.Y -= _mouseDragOffset.Value.Y;
			
			// With offset (50, 20), a pointer at (300, 200) places the box at Left 250, Top 180,
			// keeping the grab point under the pointer.
			SetValue(Canvas.TopProperty,  mousePos.Y);
			SetValue(Canvas.LeftProperty, mousePos.X);
			_onMoved();
		}
		
		base.OnMouseMove(e);
	}
}
