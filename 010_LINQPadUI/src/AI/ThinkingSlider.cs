/*
 * Implements a squashed, snap-to-step slider whose Maximum, Value and Labels are dependency
 * properties. An inner Slider is bound to Maximum and Value. Dots in an overlaid grid mark each
 * step except the current one. The label at index Value is shown as a tooltip while the thumb is
 * dragged, or for 1.5 s when ShowTip is called. Dot positions are recomputed on every arrange,
 * because they depend on the rendered width.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LINQPad.UI;

namespace LINQPad.UI.AI;

class ThinkingSlider : Grid
{
	public static readonly DependencyProperty MaximumProperty =
		DependencyProperty.Register(nameof(Maximum), typeof(int), typeof(ThinkingSlider),
			new PropertyMetadata(new PropertyChangedCallback((d, e) => ((ThinkingSlider)d).OnMaximumChanged(e))));

	/// <summary>
	/// This binds two-way by default, so an outer binding receives values the user drags to.
	/// </summary>
	public static readonly DependencyProperty ValueProperty =
		DependencyProperty.Register(nameof(Value), typeof(int), typeof(ThinkingSlider),
			new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
				new PropertyChangedCallback((d, e) => ((ThinkingSlider)d).OnValueChanged(e))));

	public static readonly DependencyProperty LabelsProperty =
		DependencyProperty.Register(nameof(Labels), typeof(object[]), typeof(ThinkingSlider),
			new PropertyMetadata(new PropertyChangedCallback((d, e) => ((ThinkingSlider)d).OnLabelsChanged(e))));

	Slider slider;
	Grid grdTicks;
	
	Thumb _thumb;
	ToolTip _valueTip;
	bool _dragEventsAttached;

	public int Maximum
	{
		get => (int)GetValue(MaximumProperty);
		set => SetValue(MaximumProperty, value);
	}

	public int Value
	{
		get => (int)GetValue(ValueProperty);
		set => SetValue(ValueProperty, value);
	}

	public object[] Labels
	{
		get => (object[])GetValue(LabelsProperty);
		set => SetValue(LabelsProperty, value);
	}

	/// <summary>
	/// Returns null when Labels is unset or Value is outside its range, which also clears the
	/// element's ToolTip.
	/// </summary>
	object GetCurrentLabel() =>
		Labels == null || Value < 0 || Value >= Labels.Length ? null : Labels[Value];

	public ThinkingSlider()
	{
		// Shrinks the control vertically to 80% of its height.
		RenderTransform = new ScaleTransform(1, .8).WithFreeze();

		this.AddChildren(
			slider = (new Slider
			{
				IsSnapToTickEnabled = true,
				TickPlacement = TickPlacement.None,
				Focusable = false
			})
			.SetMargin(left: -2).AddBinding(RangeBase.MaximumProperty, nameof(Maximum), this).AddBinding(RangeBase.ValueProperty, nameof(Value), this),
			grdTicks = new Grid().SetMargin(left: -2));

		_valueTip = new ToolTip { Placement = PlacementMode.Top };
		UpdateTip();
	}

	protected override void OnMouseEnter(MouseEventArgs e)
	{
		base.OnMouseEnter(e);

		// Handlers are attached once. The Thumb is looked for only here, after the Slider has been
		// rendered.
		if (_dragEventsAttached) 
			return;

		_dragEventsAttached = true;

		
		_thumb = slider.FindVisualChild<Thumb>();

		if (_thumb == null) 
			return;

		_thumb.DragStarted += (_, _) =>
		{
			UpdateTip();
			_valueTip.IsOpen = true;
		};

		_thumb.DragDelta += (_, _) =>
		{
			UpdateTip();
			_valueTip.IsOpen = true;
		};

		_thumb.DragCompleted += (_, _) => _valueTip.IsOpen = false;
	}

	void UpdateTip()
	{
		// Falls back to the slider when the thumb has not been found yet.
		_valueTip.PlacementTarget = _thumb ?? (UIElement)slider;
		_valueTip.Content = ToolTip = GetCurrentLabel();
	}

	CancellationTokenSource _showTipCancelSource = new();

	public async void ShowTip()
	{
		UpdateTip();
		
		// Cancelling the previous token means an earlier call's delay no longer closes the tip, so
		// repeated calls keep it open until 1500 ms after the latest one.
		_showTipCancelSource.Cancel();
		_showTipCancelSource = new ();
		
		if (ToolTip == null)
			return;

		var token = _showTipCancelSource.Token;
		
		_valueTip.IsOpen = true;
		
		await Task.Delay(1500, token).OnCancellation(true);
		if (!token.IsCancellationRequested)
			_valueTip.IsOpen = false;
	}

	protected virtual void OnMaximumChanged(DependencyPropertyChangedEventArgs e)
	{
		UpdateTicks();
	}

	protected virtual void OnLabelsChanged(DependencyPropertyChangedEventArgs e)
	{
		UpdateTip();
	}

	protected virtual void OnValueChanged(DependencyPropertyChangedEventArgs e)
	{
		UpdateTip();
	}

	void UpdateTicks()
	{
		grdTicks.Children.Clear();
		
		// With fewer than three steps, no dots are drawn.
		if (Maximum < 2)
			return;
		
		// Creates Maximum + 1 dots, one per step. The dot whose index equals Value is collapsed.
		for (int i = 0; i <= Maximum; i++)
		{
			var localI = i;
			grdTicks.AddChildren(
				new Ellipse { Width=4, Height=3 }
				.LeftAligned().VerticallyCentered()
				.BindToTheme(Shape.FillProperty, "ThinkingSliderTickBrush")
				.AddBinding(VisibilityProperty, nameof(Value), this, b => b.WithConverter<int>(x => (x != localI).VisibleOrCollapsed())));
		}

		UpdateTickMargins();
	}

	protected override Size ArrangeOverride(Size arrangeSize)
	{
		var r = base.ArrangeOverride(arrangeSize);
		UpdateTickMargins();
		return r;
	}

	void UpdateTickMargins()
	{
		// The width is 0 before the first layout, so margins are left until ArrangeOverride runs
		// again.
		var sliderWidth = grdTicks.ActualWidth;
		
		if (Maximum < 2 || sliderWidth == 0)
			return;

		for (int i = 0; i <= Maximum; i++)
		{
			// For example, with width 213 and Maximum 4, left = i·200/4 + 4, which gives 4, 54,
			// 104, 154 and 204.
			double w = 13;

			if (grdTicks.Children[i] is FrameworkElement fe)
				fe.SetMargin(left: i * (sliderWidth - w) / Maximum + 4);
		}
	}
}
