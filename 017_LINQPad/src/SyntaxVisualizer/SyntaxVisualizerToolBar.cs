/*
 * Builds a toolbar strip whose controls are docked left in one DockPanel, in this order: collapse
 * and expand buttons, three theme-coloured filter checkboxes, then a hidden refresh button. The
 * controls are public fields, and this class attaches no handlers to them; it only lays them out
 * and sets their starting state.
 */
using System.Windows;
using System.Windows.Controls;
using LINQPad.UI;
using static LINQPad.UI.WpfImages;

namespace LINQPad.SyntaxVisualizer;

internal class SyntaxVisualizerToolBar : Border
{
	public ToolButton btnRefresh, btnCollapseTo1, btnCollapseTo2, btnFullyExpandNode, btnCollapseNodeTo1;

	public CheckBox chkSyntaxNode, chkSyntaxToken, chkSyntaxTrivia;

	DockPanel _main;

	static double StandardItemLength => 21;
	static double ComboHeight => StandardItemLength - 1;

	public SyntaxVisualizerToolBar()
	{
		// The panel must exist before any AddLeft call, since every add goes into it.
		Child = _main = new();

		AddLeft(btnCollapseTo1 = new("1 ", leftRightPadding: 0, glyph: CollapseUp.ToImage())
		{
			ToolTip = "Collapse to 1 Level"
		});
		AddLeft(btnCollapseTo2 = new("2 ", leftRightPadding: 1, glyph: CollapseUp.ToImage())
		{
			ToolTip = "Collapse to 2 Levels"
		});
		AddLeft(btnCollapseNodeTo1 = new(CollapseLeftGroup.ToImage()) {
			ToolTip = "Collapse Selected Node "
		});
		AddLeft(btnFullyExpandNode = new(ExpandRightGroup.ToImage()) {
			ToolTip = "Fully Expand Selected Node"
		}, rightMargin: 18);

		AddLeft(chkSyntaxNode = CreateCheckBox("Nodes").BindToTheme(Control.ForegroundProperty, "BlueTextBrush"), rightMargin: 12);
		AddLeft(chkSyntaxToken = CreateCheckBox("Tokens").BindToTheme(Control.ForegroundProperty, "RedTextBrush"), rightMargin: 12);
		AddLeft(chkSyntaxTrivia = CreateCheckBox("Trivia").BindToTheme(Control.ForegroundProperty, "GrayTextBrush"), rightMargin: 18);

		var stack = btnRefresh = new ToolButton(new StackPanel { Orientation = Orientation.Horizontal }.AddChildren(Refresh.ToImage(),
				" Refresh Tree".ToTextBlock().VerticallyCentered()), true, 2).LeftAligned();
		// The refresh button takes part in the layout but starts hidden.
		AddLeft(stack).SetVisible(false);

		chkSyntaxNode.IsChecked = chkSyntaxToken.IsChecked = chkSyntaxTrivia.IsChecked = true;
		// All three filters start ticked, and the user cannot untick the nodes filter.
		chkSyntaxNode.IsEnabled = false;

		// This runs after every add, so all children get a height: 21, or 20 for a ComboBox.
		foreach (FrameworkElement child in _main.Children)
			child.Height = child is ComboBox ? ComboHeight : StandardItemLength;
	}

	CheckBox CreateCheckBox(string text) => new CheckBox
	{
		Content = new TextBlock
		{
			Text = text,
			FontWeight = FontWeights.SemiBold
		}
	};

	/// <summary>
	/// Replaces any existing margin with a right-only gap, docks the element left, and returns it
	/// so the caller can assign and add in one expression.
	/// </summary>
	T AddLeft<T>(T element, int rightMargin = 0) where T : FrameworkElement
	{
		element.Margin = new Thickness(0, 0, rightMargin, 0);
		_main.AddChildren(element.WithDock(Dock.Left));

		return element;
	}

	void AddRight(FrameworkElement element, int leftMargin = 0)
	{
		element.Margin = new Thickness(leftMargin, 0, 0, 0);
		_main.AddChildren(element.WithDock(Dock.Right));
	}
}
