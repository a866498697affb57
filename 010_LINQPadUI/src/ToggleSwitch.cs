/*
 * An on/off switch made of a horizontal panel holding a content label and a small drawn track with
 * a sliding knob. IsChecked is a dependency property that binds two-way by default, and its change
 * callback raises the bubbling IsCheckedChanged event. The inner ToggleSwitchCore listens to that
 * event to recolour the track and animate the knob. Both the panel and the core flip IsChecked on
 * a left click.
 */
using System.Windows.Shapes;

namespace LINQPad.UI;

public class ToggleSwitch : StackPanel
{
	/// <summary>
	/// The callback reads IsCheckedChangedEvent only when the value changes, and by then the static
	/// field declared below has been initialised.
	/// </summary>
	public static readonly DependencyProperty IsCheckedProperty     = DependencyProperty.Register("IsChecked", typeof(bool), typeof(ToggleSwitch), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((ToggleSwitch)d).RaiseEvent(new RoutedEventArgs(IsCheckedChangedEvent))));
	public static readonly RoutedEvent    IsCheckedChangedEvent     = EventManager.RegisterRoutedEvent("IsCheckedChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ToggleSwitch));

    ContentPresenter  _presenter;
    ToggleSwitchCore _core;

    public event RoutedEventHandler IsCheckedChanged        { add => AddHandler(IsCheckedChangedEvent, value); remove => RemoveHandler(IsCheckedChangedEvent, value); }
    public bool        IsChecked                            { get => (bool)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }
    public object      Content                              { get => _presenter.Content; set => _presenter.Content = value; }

    public ToggleSwitch()
    {
        Cursor  = Cursors.Hand;
        Orientation = Orientation.Horizontal;
        
        this.AddChildren(
        [
            _presenter = new ContentPresenter { VerticalAlignment = VerticalAlignment.Center }.SetMargin(right:5),
            _core = new ToggleSwitchCore(this) { VerticalAlignment = VerticalAlignment.Center }
        ]);

        SetValue(ToolTipService.ShowDurationProperty, ThemerX.ToolTipDuration);
    }

    /// <summary>
    /// A click anywhere on the panel, the label included, toggles the switch.
    /// </summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        IsChecked = !IsChecked; e.Handled = true;
        base.OnMouseLeftButtonDown(e);
    }
}

class ToggleSwitchCore : Grid
{
    ToggleSwitch _toggleSwitch;
    Shape back1, back2, back3, slider;

    public bool IsChecked   { get => _toggleSwitch.IsChecked; set => _toggleSwitch.IsChecked = value; }

    double innerGap = 1;

    public ToggleSwitchCore(ToggleSwitch toggleSwitch)
    {
        _toggleSwitch = toggleSwitch;
        _toggleSwitch.IsCheckedChanged += (_,_) => UpdateAppearance();
        
        // The track is two 13-unit end circles plus a centre rectangle 22 - 13 = 9 wide. The knob
        // is 13 - 2 × 1 = 11 across, which leaves a 1-unit gap all round.
        const double width = 22, height = 13;
        var innerSize = height - innerGap * 2;

        Width    = width;
        Height   = height;
        
        UseLayoutRounding      = false;
        SnapsToDevicePixels    = false;

        this.AddChildren(
            back1 = new Ellipse() { Width = height, Height = height, HorizontalAlignment = HorizontalAlignment.Left },
            back2 = new Ellipse() { Width = height, Height = height, HorizontalAlignment = HorizontalAlignment.Right },
            back3 = new Rectangle() { Width = width-height, HorizontalAlignment = HorizontalAlignment.Center },

            slider = new Ellipse() { Width = innerSize, Height = innerSize, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(innerGap,0,innerGap,0) }.BindToTheme(Shape.FillProperty, nameof(ThemeDictionaryX.ToggleSwitchSliderFill))
        );
        
        UpdateAppearance();
    }

    /// <summary>
    /// Replaced on each slide, so a newer change stops an older animation that is still waiting for
    /// its next step.
    /// </summary>
    CancellationTokenSource _slideAnimatorCancelSource = new();

    async void UpdateAppearance()
    {
        foreach (var back in new[] { back1, back2, back3 })
            back.BindToTheme(Shape.FillProperty, IsChecked ? nameof(ThemeDictionaryX.ToggleSwitchBackgroundOn) : nameof(ThemeDictionaryX.ToggleSwitchBackgroundOff));

        var oldAlignment = slider.HorizontalAlignment;
        // The knob jumps to its final side at once, and the margin steps below make it appear to
        // travel there.
        slider.HorizontalAlignment = IsChecked ? HorizontalAlignment.Right : HorizontalAlignment.Left;

        if (oldAlignment != slider.HorizontalAlignment)
        {
            _slideAnimatorCancelSource.Cancel();
            _slideAnimatorCancelSource = new();
            
            var token = _slideAnimatorCancelSource.Token;
            var movingRight = slider.HorizontalAlignment == HorizontalAlignment.Right;

            // The far-side margin starts at 1 plus the rectangle's width, which puts the knob back
            // where it was, and shrinks by 4 every 20 ms. For example, a width of 9 gives steps at
            // i = 0 and 4 (margins 10 and 6) before the final reset to 1. Before layout
            // ActualWidth is 0, so the first call only sets the margin.
            for (var i = 0; i < back3.ActualWidth - 1; i += 4)
            {
                if (movingRight)
                    slider.SetMargin(right: innerGap + back3.ActualWidth - i);
                else
                    slider.SetMargin(left: innerGap + back3.ActualWidth - i);

                // A superseded run stops here and leaves the margin to the run that replaced it.
                await Task.Delay(20);

                if (token.IsCancellationRequested)
                    return;
            }

            slider.Margin = new Thickness(innerGap, 0, innerGap, 0);
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        IsChecked = !IsChecked; e.Handled = true;
        base.OnMouseLeftButtonDown(e);
    }
}
