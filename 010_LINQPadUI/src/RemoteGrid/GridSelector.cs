/*
 * Tracks the grid's selection as either a rectangle of cells or a set of whole columns, and
 * repaints the materialized cells whenever it changes. Setting a rectangle clears the column
 * flags, and selecting a column clears the rectangle. A left click on a cell records an anchor in
 * _selectionStart. Later current-cell changes, made while the button is held or with Shift plus a
 * navigation key, extend the selection from that anchor. Row-header and column-header clicks set
 * anchors at column 0 or row 0. A span that covers every row becomes a column selection. While
 * header clicks are handled, _programmaticChange makes current-cell events be ignored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

using LINQPad;
using LINQPad.RemoteGrid;


namespace LINQPad.UI.RemoteGrid;




/// <summary>
/// Note that in a right-to-left layout, columns are still iterated left to right (first to last) when selecting a
/// rectangular region.
/// </summary>
record RectangularSelection (int RowStart, int RowEnd, int DisplayColumnStart, int DisplayColumnEnd);

class GridSelector
{
	GridControl _grid;

	(int Row, int Column)? _lastSelectedCell;
	(int Row, int Column)? _selectionStart;
	/// <summary>
	/// One flag per display index, sized to the column count when first created; null means no
	/// column selection.
	/// </summary>
	bool[]? _selectedColumns;
	/// <summary>
	/// Restarted on each right button release so that cell changes within 100 ms of it are treated
	/// as context-menu clicks.
	/// </summary>
	Stopwatch? _lastRightMouse;
	RectangularSelection? _rectangularSelection;
	/// <summary>
	/// Set during header handling and for 10 ms afterwards so CurrentCellChanged events caused by
	/// the click are ignored.
	/// </summary>
	bool _programmaticChange;
	/// <summary>
	/// Column last toggled or extended from a header; reset on left button up so moving within one
	/// header acts only once.
	/// </summary>
	int? _lastSelectedCol;

	void OnSelectionChanged() => _grid.UpdateBackgroundInMaterializedCells();

	public void ClearSelection ()
	{
		// Skips the repaint when there is nothing to clear.
		if (_rectangularSelection == null && _selectedColumns == null) return;
		
		_rectangularSelection = null;
		_selectedColumns = null;
		OnSelectionChanged();
	}
	
	/// <summary>
	/// A column array whose flags are all false counts as no selection.
	/// </summary>
	public bool HasSelection => RectangularSelection != null || (_selectedColumns != null && _selectedColumns.Any(b => b));
	
	/// <summary>
	/// Only a rectangle can be invalid, for example when its RowEnd is at or past the current item
	/// count.
	/// </summary>
	public bool IsSelectionInvalid => HasSelection && RectangularSelection is { } r
	                                  && (r.RowStart < 0 || r.RowEnd >= _grid.Items.Count || r.DisplayColumnStart < 0
	                                      || r.DisplayColumnEnd >= _grid.Columns.Count);
	
	public UIGridSelection GetUIGridSelection (bool selectAll, bool includeHeaders)
	{
		// For 10 items and 3 columns this gives rows 0..9 and columns [0, 1, 2].
		if (selectAll) return new UIGridSelection(0, _grid.Items.Count - 1, Enumerable.Range(0, _grid.Columns.Count).ToArray(), includeHeaders);
		
		// A column-only selection spans every row.
		var rowStart = RectangularSelection?.RowStart ?? 0;
		var rowEnd = RectangularSelection?.RowEnd ?? _grid.Items.Count - 1;
	
		// Display positions are mapped to each column's ColumnIndex.
		var selectedCols = GetSelectedDisplayColumns().Select(c => ((IDataGridColumn)_grid.ColumnFromDisplayIndex(c)).ColumnIndex).ToArray();
		return new UIGridSelection(rowStart, rowEnd, selectedCols, includeHeaders);
	}
		
	IEnumerable<int> GetSelectedDisplayColumns ()
	{
		if (_selectedColumns == null)
		{
			if (RectangularSelection == null) return Enumerable.Empty<int>();
		
			// A rectangle over display columns 2..4 yields 2, 3, 4.
			return Enumerable.Range(RectangularSelection!.DisplayColumnStart, RectangularSelection!.DisplayColumnEnd - RectangularSelection!.DisplayColumnStart + 1);
		}
			
		
		// Yields the display indexes whose flag is true.
		return _selectedColumns.Select((b, i) => (b, i)).Where(x => x.b).Select(x => x.i);
	}
	
   
   public RectangularSelection? RectangularSelection
   {
	   get => _rectangularSelection;
	   set
	   {
		   // A one-cell rectangle such as (3, 3, 1, 1) is stored as null, so a single current cell
		   // is not highlighted.
		   var range = value == null || (value.RowStart == value.RowEnd && value.DisplayColumnStart == value.DisplayColumnEnd) ? null : value;
		   // Records compare by value, so assigning an equal rectangle skips the repaint.
		   if (_rectangularSelection == range) return;
		   
		   _rectangularSelection = range;
		   
		   // Basic rectangular selection XOR column selection.
		   if (range != null) _selectedColumns = null;
		   
		   OnSelectionChanged();
	   }
   }
	   
	/// <summary>
	/// A null value toggles the column. Passing false before any column is selected does nothing
	/// and allocates nothing.
	/// </summary>
	public void SelectColumn (int displayIndex, bool? value)
	{
		if (_selectedColumns == null && value == false) return;
		if (_selectedColumns == null) _selectedColumns = new bool[_grid.Columns.Count];

		var oldValue = _selectedColumns[displayIndex];
		var newValue = _selectedColumns[displayIndex] = value ?? !_selectedColumns[displayIndex];

		// Goes through the property so the rectangle is cleared with its own repaint.
		if (newValue) RectangularSelection = null;

		// Repaints only if the flag actually changed.
		if (oldValue != newValue) OnSelectionChanged();
	}

	public bool IsColumnSelected (int displayIndex)
	{
		if (_selectedColumns == null) return false;
		return _selectedColumns[displayIndex];
	}
	
	public GridSelector (GridControl grid)
	{
		_grid = grid;
		grid.PreviewMouseLeftButtonDown += Grid_PreviewMouseLeftButtonDown;
		grid.PreviewMouseMove += Grid_PreviewMouseMove;

		grid.PreviewMouseLeftButtonUp += (s, e) =>
		{
			// Releasing over a cell ends the drag anchor, while releasing over a header keeps it
			// so a later Shift-click can extend from it.
			if (e.OriginalSource is UIElement uie && uie.FindParent<DataGridCell>() is not null)
				_selectionStart = null;
			
			_lastSelectedCol = null;
		};
		
		
		grid.PreviewMouseRightButtonUp += (sender, args) => _lastRightMouse = Stopwatch.StartNew();

		grid.CurrentCellChanged += (s, e) => HandleCellChange(grid.GetCurrentCellIfMaterialized());

		// Ctrl-A and other Select All routes go to SelectAllCells and are always enabled.
		grid.CommandBindings.Add(new CommandBinding(DataGrid.SelectAllCommand
			, (s, e) => SelectAllCells(), (s, e) => e.CanExecute = true));
	}
	
	public bool IsSelected (DataGridCellEx cell)
	{
		if (RectangularSelection == null)
		{
			if (_selectedColumns == null) return false;
			return _selectedColumns[cell.Column.DisplayIndex];
		}
		if (cell.Column.DisplayIndex < RectangularSelection.DisplayColumnStart) return false;
		if (cell.Column.DisplayIndex > RectangularSelection.DisplayColumnEnd) return false;
		
		// Cells whose DataContext is not a VirtualRowBase are never inside a rectangle.
		if (cell.DataContext is not VirtualRowBase row) return false;
		if (row.RowIndex < RectangularSelection.RowStart) return false;
		if (row.RowIndex > RectangularSelection.RowEnd) return false;
		
		return true;
	}
	
	public bool IsAllSelected
	{
		get
		{
			// A column array with every flag set counts as select-all.
			if (RectangularSelection == null && _selectedColumns != null && _selectedColumns.All(b => b)) return true;
			if (RectangularSelection != null &&
			    _grid.Columns.Count > 0 &&
			    RectangularSelection.RowStart == 0 &&
			    RectangularSelection.RowEnd == _grid.Items.Count - 1 &&
			    RectangularSelection.DisplayColumnStart == 0 &&
			    RectangularSelection.DisplayColumnEnd == _grid.Columns.Count - 1)
				return true;
			return false;
		}
	}
	
	public void SelectAllCells ()
	{
		// Select-all is stored as every column selected rather than as a rectangle.
		_rectangularSelection = null;
		_selectedColumns = Enumerable.Range(0, _grid.Columns.Count).Select(i => true).ToArray();
		OnSelectionChanged();
	}

	void HandleCellChange (DataGridCellEx? cell)
	{
		if (cell == null || _programmaticChange) return;
		
		// A change to the same cell as last time is ignored.
		if (_lastSelectedCell == (cell.RowIndex, cell.Column.DisplayIndex)) return;
		
		HandleCellChange(cell.RowIndex, cell.Column.DisplayIndex);
	}
	
	void HandleCellChange (int row, int column)
	{
		var previousCell = _lastSelectedCell;
		// The prior cell is kept because a first Shift extension anchors there.
		_lastSelectedCell = (row, column);

		// Selection handled with a context menu.
		if (Mouse.RightButton == MouseButtonState.Pressed || (_lastRightMouse != null && _lastRightMouse.ElapsedMilliseconds < 100))
			return;
		
		// Shift plus an arrow, page, Home or End key counts as keyboard extension.
		var shiftDown = KeyboardManager.Modifiers.HasFlag(ModifierKeys.Shift);
		var isShiftKeyAndNavigation = shiftDown
		                              && (Keyboard.IsKeyDown(Key.Down) || Keyboard.IsKeyDown(Key.Up) || Keyboard.IsKeyDown(Key.Left) || Keyboard.IsKeyDown(Key.Right)
		                                   || Keyboard.IsKeyDown(Key.PageDown) || Keyboard.IsKeyDown(Key.PageUp) || Keyboard.IsKeyDown(Key.Home)
		                                   || Keyboard.IsKeyDown(Key.End));
		
		// A plain click or unshifted keyboard move drops both the anchor and the selection.
		if (Mouse.LeftButton == MouseButtonState.Released && !isShiftKeyAndNavigation)
		{
			_selectionStart = null;
			ClearSelection();
			return;
		}

		if (shiftDown)
			if (_selectionStart == null)
				_selectionStart = previousCell;
			
		// Without an anchor there is nothing to extend.
		if (_selectionStart == null) return;
		var endCell = (row, column);
		// Anchor (5, 2) and end (1, 4) give rows 1..5 and columns 2..4.
		var rowStart = Math.Min(_selectionStart.Value.Row, endCell.Item1);
		var rowEnd = Math.Max(_selectionStart.Value.Row, endCell.Item1);
		var columnStart = Math.Min(_selectionStart.Value.Column, endCell.Item2);
		var columnEnd = Math.Max(_selectionStart.Value.Column, endCell.Item2);

		// When the span covers every row, it is stored as a column selection, with each column set
		// on or off by whether it lies in the range.
		if (rowStart == 0 && rowEnd == _grid.Items.Count - 1)
		{
			// Select columns only.
			for (var i = 0; i < _grid.Columns.Count; i++) SelectColumn(i, columnStart <= i && i <= columnEnd);
			return;
		}

		// The setter turns a one-cell span into no selection.
		RectangularSelection = new RectangularSelection(rowStart, rowEnd, columnStart, columnEnd);
	}

	async void Grid_PreviewMouseLeftButtonDown (object sender, MouseButtonEventArgs e)
	{
		if (e.OriginalSource is UIElement uie)
		{
			// Cell selection.
			var cell = uie.FindParent<DataGridCellEx>();
			// A plain click anchors at the cell. A Shift-click leaves the anchor for
			// HandleCellChange to extend.
			if (cell != null && !KeyboardManager.Modifiers.HasFlag(ModifierKeys.Shift))
			{
				ClearSelection();
				_selectionStart = (cell.RowIndex, cell.Column.DisplayIndex);
				return;
			}

			// Row selection.
			var outerType = uie.GetType().Name; // Don't add a dependency on PresentationFramework.Classic.
			// The header border type is matched by name only. The DataContext check skips rows
			// that are not VirtualRowBase.
			if (outerType == "DataGridHeaderBorder" && uie.FindParent<DataGridRowHeader>() is { } rowHeader && rowHeader.FindParent<DataGridRow>() is { } dgr 
			                                        && dgr.DataContext is VirtualRowBase rowBase)
			{
				e.Handled = true;
				var row = _grid.ItemContainerGenerator.IndexFromContainer(dgr);
				_grid.SelectedCells.Clear(); // This is to prevent Ctrl-A from selecting everything.
				// Set before the selection changes so the grid's own current-cell events are
				// ignored.
				_programmaticChange = true;
				
				// Extend the selection to include the entire width of the grid.
				if (KeyboardManager.Modifiers == ModifierKeys.Shift && _selectionStart is { } ss && ss.Column == 0)
				{
					// Shift with an anchor in column 0 extends to the full width of this row.
					HandleCellChange(row, _grid.Columns.Count - 1);
				}
				else
				{
					// Otherwise this row becomes the anchor and the whole row is selected.
					_selectionStart = (row, 0);
					RectangularSelection = new RectangularSelection(row, row, 0, _grid.Columns.Count - 1);
				}

				// Keeps the flag set briefly so current-cell events raised by this click are
				// ignored.
				await Task.Delay(10);
				_programmaticChange = false;
				return;
			}

			// Column selection.
			var colHeader = uie.FindParent<DataGridColumnHeader>();
			// Only Ctrl, Shift or Windows alone make a header click select; a plain header click
			// is not handled here.
			if (colHeader != null && KeyboardManager.Modifiers is (ModifierKeys.Control or ModifierKeys.Shift or ModifierKeys.Windows))
			{
				e.Handled = true;
				_grid.SelectedCells.Clear(); // This is to prevent Ctrl-A from selecting everything.
				var col = colHeader.DisplayIndex;
				_programmaticChange = true;
				// Shift with an anchor in row 0 extends to the last row, and HandleCellChange
				// stores a span covering every row as columns.
				if (KeyboardManager.Modifiers == ModifierKeys.Shift && _selectionStart is { } ss && ss.Row == 0)
				{
					HandleCellChange(_grid.Items.Count - 1, col);
				}
				else
				{
					// Otherwise this column becomes the anchor and its selection is toggled.
					_selectionStart = (0, col);
					_lastSelectedCol = col;
					SelectColumn(col, null);
				}

				await Task.Delay(10);
				_programmaticChange = false;
			}
		}
	}

	void Grid_PreviewMouseMove (object sender, MouseEventArgs e)
	{
		if (e.LeftButton == MouseButtonState.Pressed
		    && e.OriginalSource is UIElement uie)
		{
			// Extend selection by row.
			var outerType = uie.GetType().Name; // Don't add a dependency on PresentationFramework.Classic.
			if (outerType == "DataGridHeaderBorder" && uie.FindParent<DataGridRowHeader>() is { } rowHeader && rowHeader.FindParent<DataGridRow>() is { } dgr && dgr.DataContext is VirtualRowBase)
			{
				e.Handled = true;
				var row = _grid.ItemContainerGenerator.IndexFromContainer(dgr);

				// Dragging over row headers extends only from a column-0 anchor and skips the cell
				// already reached.
				if (_selectionStart is { Column: 0 } && _lastSelectedCell != (row, _grid.Columns.Count - 1))
					HandleCellChange(row, _grid.Columns.Count - 1);
			}
			
			// Extend selection by column.
			else if (uie.FindParent<DataGridColumnHeader>() is { } colHeader)
			{
				if (KeyboardManager.Modifiers == ModifierKeys.Shift)
				{
					e.Handled = true;
					var col = colHeader.DisplayIndex;
					// Repeated moves within the same header are ignored until another column is
					// entered.
					if (_lastSelectedCol == col) return;
					_lastSelectedCol = col;

					if (_selectionStart is { Row: 0 } && _lastSelectedCell != (_grid.Items.Count - 1, col))
						HandleCellChange(_grid.Items.Count - 1, col);
				}
				else if (KeyboardManager.Modifiers is (ModifierKeys.Control or ModifierKeys.Windows))
				{
					e.Handled = true;
					var col = colHeader.DisplayIndex;
					if (_lastSelectedCol == col) return;
					_lastSelectedCol = col;
					// Ctrl or Windows dragging toggles each newly entered column once.
					SelectColumn(col, null);
				}
			}
		}
	}
}
