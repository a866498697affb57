namespace LINQPad.UI;

/// <summary>
/// Theme brushes that controls bind to by name (BindToTheme follows ThemerX's property of the
/// same name as the theme changes).
/// </summary>
internal static class ThemeDictionaryX
{
	public static Brush BorderBrushMainWindow => ThemerX.BorderBrushMainWindow;
	public static Brush SqlToLinqBackgroundBrush => ThemerX.SqlToLinqBackgroundBrush;
	public static Brush ToggleSwitchBackgroundOn => ThemerX.ToggleSwitchBackgroundOn;
	public static Brush ToggleSwitchBackgroundOff => ThemerX.ToggleSwitchBackgroundOff;
	public static Brush ToggleSwitchSliderFill => ThemerX.ToggleSwitchSliderFill;
}
