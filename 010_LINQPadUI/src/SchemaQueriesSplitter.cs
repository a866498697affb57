/*
 * A three-row grid that stacks a top panel over a bottom panel, with a GridSplitter in a fixed
 * 26-pixel middle row. The bottom panel's border spans the splitter row and the last row. Any
 * change to the last row's height raises SplitterDistanceChanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace LINQPad.UI;

class SchemaQueriesSplitter : Grid
{
	public event EventHandler? SplitterDistanceChanged;

	public GridLength TopPanelHeight
	{
		get => row1.Height;
		set => row1.Height = value;
	}

	public GridLength BottomPanelHeight
	{
		get => row2.Height;
		set => row2.Height = value;
	}

	public UIElement? TopPanel
	{
		get => _panel1.Child;
		set => _panel1.Child = value;
	}

	public UIElement? BottomPanel
	{
		get => _panelMiddle.Child;
		set => _panelMiddle.Child = value;
	}

	readonly Border _panel1 = new(), _panel2 = new(), _panelMiddle = new();

	private RowDefinition row1 = new(), row2 = new();
	GridSplitter gridSplitter;

	public SchemaQueriesSplitter ()
	{
		this.AddChildren(
			_panel1,
			this.gridSplitter = new GridSplitter { VerticalAlignment = VerticalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Stretch }.SetRowColumn(1, 0),
			_panelMiddle.SetRowColumn(1, 0),
			_panel2.SetRowColumn(2, 0)
		);

		this.AddColumnDefinitions(1);

		// Only the first and last rows are sized by callers. The middle row stays at 26 pixels,
		// and both the splitter and _panelMiddle occupy it.
		this.AddRowDefinitions(row1, new RowDefinition { Height = new GridLength(26) }, row2);

		// With a span of 2, the bottom panel covers rows 1 and 2. The top padding of 3 keeps its
		// content slightly below the top edge of the splitter row.
		Grid.SetRowSpan(_panelMiddle, 2);
		_panelMiddle.Padding = new(0, 3, 0, 0);

		var dpd = DependencyPropertyDescriptor.FromProperty(RowDefinition.HeightProperty, typeof(RowDefinition));

		dpd.AddValueChanged(row2, (sender, args) => SplitterDistanceChanged?.Invoke(this, EventArgs.Empty));
	}
}
