using System.Windows;
using System.Windows.Media;

using QuaneniaSoftware.Windows.Themes;

namespace LINQPad.UI;

/// <summary>
/// A window to present while starting up.
/// </summary>
internal class SplashWindow : Window
{
	public SplashWindow() {
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		SizeToContent = SizeToContent.WidthAndHeight;

		Content = Splash.GetBorderedSplashContent();

		WindowStyle = WindowStyle.None;

		Background = Brushes.Transparent;
		ShowInTaskbar = false;

		// WPF only permits a transparent window with WindowStyle None, which is why that is set
		// first.
		AllowsTransparency = true; // Allow border to work

		TextOptions.SetTextFormattingMode (this, default);
	}

	public void Kill() => Close();
}
