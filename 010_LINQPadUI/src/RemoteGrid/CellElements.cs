namespace LINQPad.UI.RemoteGrid;

/// <summary>Makes a cell's element, and stands a failure in for it, so one cell's error leaves the grid alive.</summary>
static class ColumnHelper
{
	public static FrameworkElement GenerateElementSafe (Func<FrameworkElement> generate)
	{
		try
		{
			return generate();
		}
		catch (Exception ex)
		{
			Log.Write (ex, "Grid cell");
			return new TextBlock { Text = "(error: " + ex.GetBaseException().Message + ")" }.BindToTheme (TextBlock.ForegroundProperty, nameof (ThemerX.RedTextBrush));
		}
	}
}

/// <summary>
/// Holds a text cell's TextBlock (a recycled cell finds its wrapper through the TextBlock's parent). Text wraps at the
/// grid's column width, and rows that size to their content grow no higher than MaxAutoSizeRowHeight. Past the first
/// MaxColumnsToSlowSize columns (fastMeasure), and for numbers, text stays on one line, which measures faster.
/// </summary>
class TextWrapper : Decorator
{
	readonly GridClient _gridClient;

	public TextWrapper (GridClient gridClient, TextColumnEx column, TextBlock textBlock, bool fastMeasure, bool isNumeric)
	{
		_gridClient = gridClient;
		textBlock.TextWrapping = fastMeasure || isNumeric ? TextWrapping.NoWrap : TextWrapping.Wrap;
		ClipToBounds = true;
		Child = textBlock;
	}

	protected override Size MeasureOverride (Size constraint)
	{
		if (_gridClient.RowHeadersAutoHeight) constraint.Height = Math.Min (constraint.Height, GridClient.MaxAutoSizeRowHeight);
		var size = base.MeasureOverride (constraint);
		return new Size (size.Width, Math.Min (size.Height, constraint.Height));
	}
}

/// <summary>Holds a link cell's TextBlock (its hyperlink), capped in height like a text cell.</summary>
class LinkWrapper : Decorator
{
	readonly GridClient _gridClient;

	public LinkWrapper (GridClient gridClient, TextBlock textBlock, LinkColumn column)
	{
		_gridClient = gridClient;
		ClipToBounds = true;
		Child = textBlock;
	}

	protected override Size MeasureOverride (Size constraint)
	{
		if (_gridClient.RowHeadersAutoHeight) constraint.Height = Math.Min (constraint.Height, GridClient.MaxAutoSizeRowHeight);
		return base.MeasureOverride (constraint);
	}
}

/// <summary>Holds a check-box cell's CheckBox (a recycled cell finds its wrapper through the CheckBox's parent).</summary>
class CheckWrapper : Decorator
{
	public CheckWrapper (FrameworkElement checkBox) => Child = checkBox;
}

/// <summary>Holds a drop-down cell's ComboBox (a recycled cell finds its wrapper through the ComboBox's parent).</summary>
class ComboWrapper : Decorator
{
	public ComboWrapper (FrameworkElement comboBox) => Child = comboBox;
}
