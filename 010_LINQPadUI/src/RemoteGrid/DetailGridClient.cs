/*
 * Shows one record as a vertical grid: a single value column, with one row per field and the
 * field's header in the row header. The constructor turns off virtualization, builds the value
 * column and the row-header template, cancels edits on read-only fields, and resizes the column
 * whenever the grid becomes visible. Selections always report column 0, and saving first commits
 * the open cell edit, then asks the data source to save.
 */
#region

using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using LINQPad.RemoteGrid;

#endregion

namespace LINQPad.UI.RemoteGrid;

class DetailGridClient : GridClient
{
    public new VirtualDetailDataSource DataSource => (VirtualDetailDataSource)base.DataSource;

    public DetailGridClient(VirtualDetailDataSource source, bool headersInteractivelyAlphabetized, bool rowHeadersAutoHeight) : base(source, headersInteractivelyAlphabetized, rowHeadersAutoHeight)
    {
        Grid.EnableColumnVirtualization = Grid.EnableRowVirtualization = false;
        CreateDetailColumn();
        Grid.HeadersVisibility = DataGridHeadersVisibility.Row;
        // Every item is cast to VirtualDetailRow, so a row of any other type would throw here.
        Grid.LoadingRow += (s, e) => e.Row.Header = ((VirtualDetailRow)e.Row.DataContext).Header;
        Grid.BeginningEdit += (s, e) =>
        {
            if (e.Row.Item is VirtualDetailRow vdr && vdr.DataField.IsReadOnly)
                e.Cancel = true;
        };
        Grid.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        Grid.IsVisibleChanged += async (sender, args) =>
        {
            if (Grid.IsVisible)
            {
                // The short wait lets the width be read after the visibility change, not inside
                // the handler itself.
                await Task.Delay(10);
                Grid.UpdateDetailColumnWidth(Grid.ActualWidth);
            }
        };
    }

    void CreateDetailColumn()
    {
        var col = new FlexColumn(this, 0)
        {
            Binding = new Binding("ValueWrapper")
            {
                Converter = new GridValueConverter(this, false),
                UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
                TargetNullValue = NullValueText
            },
        };
        Grid.Columns.Add(col);
        // NaN makes the row header size to its content.
        Grid.RowHeaderWidth = double.NaN;

        Grid.RowHeaderTemplate = new DataTemplate()
            .WithVisualTree(
                new FrameworkElementFactory(typeof(TextBlock))
                    .AddBinding(
                        TextBlock.TextProperty,
                        new Binding("Item.Header").ToAncestor<DataGridRow>())
                    .AddBinding(
                        TextBlock.FontStyleProperty,
                        new Binding("Item.DataField")
                            .ToAncestor<DataGridRow>()
                            .WithConverterSafe<DataField>(df => df.IsPrivate ? FontStyles.Italic : FontStyles.Normal, FontStyles.Normal))
                    .AddSetter(FrameworkElement.MarginProperty, new Thickness(6, 0, 6, 0)));
    }

    public override UIGridSelection GetGridSelection(bool wholeGrid, bool includeHeaders)
    {
        // Covers rows 0 to Count-1; for an empty grid this gives 0 to -1.
        if (wholeGrid || !Grid.SelectedCells.Any())
            return new UIGridSelection(0, Grid.Items.Count - 1, new int[] { 0 }, false);

        // The range spans from the lowest to the highest selected RowIndex, so cells in rows 2 and
        // 5 give 2..5, including rows 3 and 4.
        var top = Grid.SelectedCells.Select(c => c.Item).OfType<VirtualDetailRow>().Min(s => s.RowIndex);
        var bottom = Grid.SelectedCells.Select(c => c.Item).OfType<VirtualDetailRow>().Max(s => s.RowIndex);
        var columns = new int[] { 0 };

        return new UIGridSelection(top, bottom, columns, false);
    }

    public override bool HasGridSelection => Grid.SelectedCells.Count > 1;

    protected override async void SaveChanges()
    {
        // If committing the cell edit fails, nothing is saved, because the pending value never
        // reached the source.
        if (Metadata.AllowEditing && !Grid.IsReadOnly && Grid.CommitEdit(DataGridEditingUnit.Cell, true))
        {
            string? errorMessage;
            using (DisableGridWhileSaving())
            {
                errorMessage = await DataSource.SaveChangesBSync();
            }

            // No error is shown if the client was disposed during the save.
            if (errorMessage is not null && !IsDisposed)
                MBox.ShowError("Error saving changes: " + errorMessage);
        }
    }
}
