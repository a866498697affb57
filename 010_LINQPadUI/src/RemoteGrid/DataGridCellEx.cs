/*
 * A grid cell that chooses its own background from the shared GridClient and forwards keyboard
 * input to its column before the standard cell handling. UpdateBackground picks the
 * rectangular-selection brush first, then the read-only brush, then any color markup on the cell
 * or its row, with the window brush as the fallback. It runs whenever the cell is given a new row
 * or column, and GridControl can call it again across all visible cells.
 */
using QuaneniaSoftware.Windows.Controls.DataGrid.Logic;
using LINQPad.Drawing;
using LINQPad.RemoteGrid;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LINQPad.UI.RemoteGrid
{
	internal class DataGridCellEx : DataGridCell
	{
		GridClient _gridClient;

		public DataGridCellEx(GridClient grid)
		{
			_gridClient = grid;
			VerticalContentAlignment = VerticalAlignment.Top;
			Padding = new Thickness(1, 1.5, 1, 2);
		}

		// We provide fast access to these indicators for use in the Template bindings

		public int ColumnIndex => (Column as IDataGridColumn)?.ColumnIndex ?? 0;
		public int RowIndex => (DataContext as VirtualRowBase)?.RowIndex ?? 0;

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			if ((e.Property == DataContextProperty || e.Property == ColumnProperty) && Column != null && DataContext is VirtualRowBase)
				UpdateBackground();
			
			base.OnPropertyChanged(e);
		}

		public void UpdateBackground()
		{
			Brush brush;

			if (!IsInRectangularSelection)
			{
				// Markup colors show only when editing is off or the cell is editable; a read-only
				// cell in an editable grid always gets the flat read-only brush.
				if (!_gridClient.Metadata.AllowEditing || (!Column.IsReadOnly && !IsReadOnlyCell))
					brush = GetMarkupBackBrush() ?? ThemerX.WindowBrush;
				else
					brush = ThemerX.DataGridReadOnlyBackgroundBrush;
			}
			else brush = ThemerX.DataGridSelectionBackgroundBrush;
				
			Background = brush;
		}

		Brush GetMarkupBackBrush()
		{
			// RowIndex falls back to 0 when the DataContext is not a VirtualRowBase, so these
			// guards also stop an index past the end of the data.
			if (_gridClient.DataSource.Count == 0) return null;
			if (RowIndex >= _gridClient.DataSource.Count) return null;

			var rowData = _gridClient.DataSource.Items[RowIndex];
			var cellMarkup = rowData.GetValueDecorator(ColumnIndex).Markup;
			var rowMarkup = rowData is VirtualTabularRow tr ? tr.RowMarkup : null;
			// Cell markup wins over row markup; only tabular rows carry row markup.
			var valueMarkup = cellMarkup ?? rowMarkup;
			var color = valueMarkup?.Color;

			if (color == null)
				return null;

			var bcolor = color.Value;

			if (ThemerX.IsDark)
			{
				var asHsl = (HSLColor)bcolor;

				// Flatten out the lights a bit
				
				if (asHsl.Luminosity > 70)
				{
					// In dark themes, bright colors are capped, so a luminosity of 85 is lowered
					// to 70 and the hue is kept.
					asHsl.Luminosity = 70;
					bcolor = (System.Drawing.Color)asHsl;
				}
			}

			return System.Windows.Media.Color.FromArgb(bcolor.A, bcolor.R, bcolor.G, bcolor.B).ToBrush();
		}

		public bool IsInRectangularSelection => _gridClient.Grid.GridSelector?.IsSelected(this) ?? false;

		bool IsReadOnlyCell
		{
			get
			{
				// A detail row whose field is read-only makes the cell read-only; otherwise the
				// cell is read-only when its value is a RemoteValue that is not editable.
				if (this.DataContext is VirtualDetailRow drow && drow.DataField.IsReadOnly) return true;

				if (this.DataContext is VirtualRowBase row && Column is IDataGridColumn dgc)
				{
					if (row.GetValueDecorator(dgc.DataField?.Index ?? 0).Value is RemoteValue rv)
						return !rv.IsEditable;
				}

				return false;
			}
		}

		protected override void OnTextInput(TextCompositionEventArgs e)
		{
			// The column handles text first; if it marks the event handled, the default cell
			// behavior is skipped.
			if (Column is IDataGridColumn dgc) dgc.OnTextInput(e);
			if (e.Handled) return;

			base.OnTextInput(e);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			(Column as IDataGridColumn)?.OnKeyDown(e);
			// Unlike text input, the base handler always runs after the column sees the key.
			base.OnKeyDown(e);
		}
	}
}
