/*
 * A themed banner that reports an update to a .NET folder and offers a restart. The constructor
 * hides it, and Show builds the content lazily, sets the message and makes the banner visible.
 * Restart Now calls MainForm.Instance.Restart, while the cross button only hides the banner, so a
 * later Show reuses the same controls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;

namespace LINQPad.UI;

class FrameworkUpdateAnnouncer : Border
{
	ButtonBase btnRestart;
	ButtonBase btnClose;
	TextBlock lblAppMessage;

	public void Show(string folder)
	{
		// Child is null until the first Show, so the controls are built and their click handlers
		// are attached only once.
		if (Child == null)
			CreateContent();

		lblAppMessage.Text = $"""
			.NET Folder '{folder}' has just been updated. A restart is recommended.
			""";

		this.SetVisible(true);
	}

	public FrameworkUpdateAnnouncer () => this.SetVisible(false);

	void CreateContent()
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

				lblAppMessage = "".ToTextBlock(true).VerticallyCentered()
					.SetMargin(5)
			),
			Padding = new(2, 3, 3, 3),
			BorderThickness = new(1)
		}.BindToTheme(BackgroundProperty, nameof(ThemerX.ErrorPanelBackground))
			.BindToTheme(BorderBrushProperty, nameof(ThemerX.BorderBrushMainWindow))
				 .SetMargin(null, null, null, 3);

		btnRestart.Padding = new(7, 2, 7, 2);
		btnRestart.Click += (s, e) => MainForm.Instance.Restart();
		btnClose.Click += (s, e) => this.SetVisible(false);
	}
}
