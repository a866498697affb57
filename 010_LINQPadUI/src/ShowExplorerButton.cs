/*
 * A narrow, initially hidden strip whose text runs vertically and names the toggle-explorers
 * command and its shortcut. Its background is bound to one theme brush normally and switches to
 * another while the mouse is over it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LINQPad.UI;

class ShowExplorerButton : Border
{
	public ShowExplorerButton ()
	{
		Width = 20;
		this.SetVisible(false);
		Child = new TextBlock
		{
			LayoutTransform = new RotateTransform(270),
			Text = $"Show Explorer Trees ({AllCommands.ToggleHideExplorers.InputGestures.GetDisplayString()})",
			VerticalAlignment = VerticalAlignment.Center,
			HorizontalAlignment = HorizontalAlignment.Center,
			FontSize = ThemerX.SmallFontSize
		}.BindToTheme(TextBlock.ForegroundProperty, nameof(ThemerX.BlueTextBrush));

		this.BindToTheme(BackgroundProperty, nameof(ThemerX.ShowExplorerPanelBackgroundBrush));
	}

	protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs e)
	{
		// Each hover change rebinds Background to a theme key instead of assigning a brush, so the
		// colour still follows theme changes.
		this.BindToTheme(BackgroundProperty, nameof(ThemerX.ShowExplorerPanelHighlightBrush));
		base.OnMouseEnter(e);
	}

	protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
	{
		this.BindToTheme(BackgroundProperty, nameof(ThemerX.ShowExplorerPanelBackgroundBrush));
		base.OnMouseLeave(e);
	}
}
