/*
 * Builds Grid layouts in code. Row and column definitions come from a comma-separated spec, a
 * count of equal or auto-sized tracks, or explicit lengths or definitions, and Cell places an
 * element with optional spans. Each method returns the same grid, typed as the caller's Grid
 * subtype, so calls can be chained. Nothing here checks a cell's row or column against the defined
 * tracks.
 */
using System.Windows;
using System.Windows.Controls;

namespace LINQPad.UI;

internal static class GridExtensions
{
    private static readonly GridLengthConverter _gridLengthConverter = new();

    /// <summary>
    /// Each comma-separated piece becomes one row, appended in order after any rows already
    /// present; "Auto,*,40" yields an auto row, a star row and a 40-pixel row. A blank piece, as
    /// from a trailing comma, throws after the earlier rows have already been added.
    /// </summary>
    public static T Rows<T>(this T grid, string rows) where T : Grid
    {
        foreach (var row in rows.Split(','))
        {
            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = ParseGridLength(row)
            });
        }

        return grid;
    }

    public static T Columns<T>(this T grid, string columns) where T : Grid
    {
        foreach (var col in columns.Split(','))
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = ParseGridLength(col)
            });
        }

        return grid;
    }

    /// <summary>
    /// A null element leaves the grid unchanged, so callers can pass optional children. A span is
    /// written only when it differs from 1, so passing the default keeps any span already set on
    /// the element.
    /// </summary>
    public static T Cell<T>(this T grid, int row, int column, UIElement? element, int rowSpan = 1, int columnSpan = 1) where T : Grid
    {
        if (element == null)
            return grid;

        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        
        if (rowSpan != 1)
            Grid.SetRowSpan(element, rowSpan);
        
        // ReSharper disable once ConvertIfStatementToSwitchStatement
        if (columnSpan != 1)
            Grid.SetColumnSpan(element, columnSpan);

        grid.Children.Add(element);

        return grid;
    }

    /// <summary>
    /// The text is parsed with the invariant culture, so a fractional star is always written as
    /// "1.5*".
    /// </summary>
    private static GridLength ParseGridLength(string s)
    {
        var value = s.Trim();
        if (value.Length == 0) 
            throw new ArgumentException("Empty grid length specifier.");

        return (GridLength)_gridLengthConverter.ConvertFromInvariantString(value);
    }

    /// <summary>
    /// Adds rowCount rows of one star each, which split the height equally, or Auto rows when
    /// autoSize is set; a count of zero or less adds nothing.
    /// </summary>
    public static T AddRowDefinitions<T>(this T grid, int rowCount, bool autoSize = false) where T : Grid
    {
        for (var i = 0; i < rowCount; i++)
            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = autoSize ? GridLength.Auto : new GridLength(1, GridUnitType.Star)
            });

        return grid;
    }
    
    public static T AddRowDefinitions<T>(this T grid, params GridLength[] gridHeights) where T : Grid
    {
        foreach (var gridWidth in gridHeights)
            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = gridWidth
            });

        return grid;
    }
    
    /// <summary>
    /// A null entry becomes a new default RowDefinition instead of being rejected.
    /// </summary>
    public static T AddRowDefinitions<T>(this T grid, params RowDefinition[] rows) where T : Grid
    {
        foreach (var row in rows)
            grid.RowDefinitions.Add(row ?? new RowDefinition());

        return grid;
    }

    public static T AddColumnDefinitions<T>(this T grid, int columnCount, bool autoSize = false) where T : Grid
    {
        for (var i = 0; i < columnCount; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = autoSize ? GridLength.Auto : new GridLength(1, GridUnitType.Star)
            });

        return grid;
    }
    
    public static T AddColumnDefinitions<T>(this T grid, params GridLength[] gridWidths) where T : Grid
    {
        foreach (var gridWidth in gridWidths)
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = gridWidth
            });

        return grid;
    }
    
    /// <summary>
    /// Null entries become new default ColumnDefinitions, as in the row overload.
    /// </summary>
    public static T AddColumnDefinitions<T>(this T grid, params ColumnDefinition[] cols) where T : Grid
    {
        foreach (var col in cols)
            grid.ColumnDefinitions.Add(col ?? new ColumnDefinition());

        return grid;
    }
}
