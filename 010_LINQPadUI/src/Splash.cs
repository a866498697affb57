namespace LINQPad.UI;

/// <summary>The content of the start-up window: the program's name and version in a bordered box.</summary>
internal static class Splash
{
	public static Border GetBorderedSplashContent() => new()
	{
		BorderThickness = new Thickness (1),
		BorderBrush = Brushes.Gray,
		Background = Brushes.White,
		CornerRadius = new CornerRadius (6),
		Padding = new Thickness (40, 24, 40, 24),
		Child = new StackPanel().AddChildren (
			new TextBlock { Text = "LINQPad", FontSize = 28, FontWeight = FontWeights.SemiBold, Foreground = Brushes.Black },
			new TextBlock { Text = "Version " + AppVersion.VersionString, Foreground = Brushes.Gray, Margin = new Thickness (0, 6, 0, 0) })
	};
}
