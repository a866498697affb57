/*
 * A hidden banner that announces a downloaded update and offers Restart Now, Defer Update and
 * Download buttons. The constructor builds the content and wires only the close and download
 * buttons. Other code reaches the internal fields to show the banner, change its message and
 * attach the remaining handlers. The Download handler fetches a text file and opens one of its
 * lines in a browser.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using LINQPad.Web;

namespace LINQPad.UI;

class UpdatesAnnouncer : Border
{
	/// <summary>
	/// These fields are internal because no handler is attached to the restart or defer button
	/// here.
	/// </summary>
	internal ButtonBase btnRestart;
	internal ButtonBase btnDefer;
	internal ButtonBase btnDownloadFramework;
	ButtonBase btnClose;
	internal TextBlock lblAppMessage;

	#region Ctor

	public UpdatesAnnouncer ()
	{
		Child = new Border
		{
			Child = new DockPanel().AddChildren(
				// Close button
				btnClose = new ToolButton(WpfShapes.Cross(ThemerX.ControlTextBrush)
						.BindToTheme(Shape.StrokeProperty, nameof(ThemerX.ControlTextBrush)))
					.SetDock(Dock.Right)
					.SetMargin(3, 0, 0, 0),

				btnRestart = new Button { Content = "Restart Now" }.SetDock(Dock.Right)
					.SetMargin(5),

				btnDefer = new Button { Content = "Defer Update..." }.SetDock(Dock.Right)
					.SetMargin(5),

				btnDownloadFramework = new Button { Content = "Download..." }.SetDock(Dock.Right)
					.SetMargin(5)
					.SetVisible(false),

				lblAppMessage = "A new version of LINQPad has just been downloaded.".ToTextBlock(false)
					.VerticallyCentered()
					.BindToTheme(TextBlock.ForegroundProperty, nameof(ThemerX.GreenTextBrush))
					.SetMargin(5)
			),
			Padding = new(2, 3, 3, 3),
			BorderThickness = new(1)
		}.BindToTheme(BackgroundProperty, nameof(ThemerX.ContainerLowBrush))
			.BindToTheme(BorderBrushProperty, nameof(ThemerX.BorderBrushMainWindow))
				 .SetMargin(null, null, null, 3);

		this.BindToTheme(BackgroundProperty, nameof(ThemerX.AmbientBackgroundBrush));

		btnRestart.Padding = btnDefer.Padding = btnDownloadFramework.Padding = new(7, 2, 7, 2);

		btnClose.Click += (s, e) => this.SetVisible(false);
		btnDownloadFramework.Click += btnDownloadFramework_Click;
		this.SetVisible(false);
	}

	/// <summary>
	/// async void lets the handler be attached as a click event. Every failure is either handled
	/// here or reported through a message box.
	/// </summary>
	async void btnDownloadFramework_Click(object sender, EventArgs e)
	{
		const int frameworkDownloadChannel = 9;

		// The file name combines the channel number with a ".beta" suffix when the beta update
		// stream is selected.
		var url = $"https://downloads.example/GetFile.aspx?NetCoreDownloadSource{frameworkDownloadChannel}{(Settings.IsBetaUpdateStream ? ".beta" : "")}.txt";

		string? result = null;

		try
		{
			// A failed request becomes null through OnAnyError, and the empty catch also absorbs
			// any exception, so a network problem ends at the error message below.
			result = await WebHelper.GetHttpClient().GetStringAsync(url).OnAnyError(null);
		}
		catch
		{
		}

		// Splitting on newlines drops empty lines, and trimming removes any trailing carriage
		// returns, so "x\r\ny\r\nz" gives three clean lines.
		var lines = result?.Split("\n", StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
		if (lines == null || lines.Length < 3)
		{
			MBox.ShowError("Invalid response from server.");
			return;
		}

		// A 64-bit process opens the third line, and any other process opens the second. The first
		// line is never used.
		WebHelper.LaunchBrowser(Environment.Is64BitProcess ? lines[2] : lines[1]);
		this.SetVisible(false);
	}

	#endregion
}
