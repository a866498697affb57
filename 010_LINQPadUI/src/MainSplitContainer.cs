/*
 * A three-column grid that places two panels side by side with a GridSplitter between them.
 * Callers set the panel contents and widths through the properties, and the splitter column can be
 * collapsed to zero width. Any change to the right column's width raises SplitterDistanceChanged.
 * Resizing caps the left column so the right side keeps some room.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace LINQPad.UI;

class MainSplitContainer : Grid, IApplyTheme
{
	public event EventHandler? SplitterDistanceChanged;

	public GridLength Panel1Length
	{
		get => _col1.Width;
		set => _col1.Width = value;
	}

	public double Panel1ActualLength => _col1.ActualWidth;

	public GridLength Panel2Length
	{
		get => _col2.Width;
		set => _col2.Width = value;
	}

	public UIElement? Panel1
	{
		get => _panel1.Child;
		set => _panel1.Child = value;
	}

	public UIElement? Panel2
	{
		get => _panel2.Child;
		set => _panel2.Child = value;
	}

	public bool SplitterVisible
	{
		get => _colSplit.Width.Value > 0;
		// The splitter column is 5 pixels when shown and 0 when hidden, so the getter reads
		// visibility straight from the width.
		set => _colSplit.Width = new GridLength(value ? 5 : 0);
	}

	readonly Border _panel1 = new(),_panel2 = new();

	private ColumnDefinition _col1 = new(), _col2 = new(), _colSplit = new();

	GridSplitter gridSplitter;

	public MainSplitContainer ()
	{
		this.AddChildren(
			_panel1,
			this.gridSplitter = new GridSplitter { VerticalAlignment = VerticalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Stretch }.SetRowColumn(0, 1),
			_panel2.SetRowColumn(0, 2)
		);

		this.AddRowDefinitions(1);
		this.AddColumnDefinitions(_col1, _colSplit, _col2);

		SplitterVisible = true;

		var dpd = DependencyPropertyDescriptor.FromProperty(ColumnDefinition.WidthProperty, typeof(ColumnDefinition));

		// Only _col2 is watched, so dragging the splitter or setting Panel2Length raises the
		// event, but setting Panel1Length alone does not.
		dpd.AddValueChanged(_col2, (sender, args) => SplitterDistanceChanged?.Invoke(this, EventArgs.Empty));
	}

	protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
	{
		// The cap applies only above 150 pixels. At a width of 400 the left column can grow to at
		// most 300, which leaves at least 100 pixels for the splitter and the right panel.
		if (ActualWidth > 150)
			_col1.MaxWidth = ActualWidth - 100;

		base.OnRenderSizeChanged(sizeInfo);
	}

	public void ApplyTheme(bool init)
	{
		gridSplitter.Background = ThemerX.AmbientBackgroundBrush;
	}
}
