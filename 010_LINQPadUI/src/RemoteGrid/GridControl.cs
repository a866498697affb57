/*
 * A WPF data grid for the remote results view, in two modes: a multi-cell grid with a
 * GridSelector, or a single-selection detail view. Rows are virtual and can be replaced or
 * removed, so the current cell is checked against Items, and pulled back into range, each time it
 * is read or changed. The grid also adds keyboard shortcuts, auto-scrolling while dragging in the
 * header, detail column sizing and copy interception.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using QuaneniaSoftware.Windows.Controls.DataGrid;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
using QuaneniaSoftware.Windows.Themes;
using LINQPad.RemoteGrid;

namespace LINQPad.UI.RemoteGrid
{
	internal class GridControl : ThemedDataGrid
	{
		bool _isDetail;
		/// <summary>
		/// Null in detail mode, which is why every use goes through a null-conditional.
		/// </summary>
		public readonly GridSelector GridSelector;
		/// <summary>
		/// Returning true means the caller has handled the copy, and the default DataGrid copy is
		/// skipped.
		/// </summary>
		public Func<bool> ClipboardCopying;

		DataGridCellInfo _lastCurrentCell, _lastValidCurrentCell;
		/// <summary>
		/// Both remembered cells are revalidated when read, because the rows they point to may have
		/// been replaced since they were stored.
		/// </summary>
		public DataGridCellInfo LastCurrentCell
		{
			get => GetValidCellInfo(_lastCurrentCell);
			private set => _lastCurrentCell = value;
		}
		public DataGridCellInfo LastValidCurrentCell
		{
			get => GetValidCellInfo(_lastValidCurrentCell);
			private set => _lastValidCurrentCell = value;
		}
		/// <summary>
		/// Null until the first scroll, then restarted on each scroll, so Elapsed gives the time
		/// since the latest scroll.
		/// </summary>
		public Stopwatch LastScroll { get; private set; }

		public GridControl(bool isDetail)
		{
			bool isGrid = !isDetail;

			_isDetail = isDetail;
			// Grid mode allows extended cell selection; detail mode selects a single cell or row
			// header.
			SelectionUnit = isGrid ? DataGridSelectionUnit.Cell : DataGridSelectionUnit.CellOrRowHeader;
			SelectionMode = isGrid ? DataGridSelectionMode.Extended : DataGridSelectionMode.Single;
			CanUserResizeRows = true;
			CanUserSortColumns = false;
			AutoGenerateColumns = false;
			EnableRowVirtualization = true;
			IsReadOnly = true;
			UseLayoutRounding = true;
			
			if (isGrid) GridSelector = new GridSelector(this);
		}

		/// <summary>
		/// Reading CurrentCell or CurrentItem can have side effects: it may move the current cell
		/// and clear the selection before returning.
		/// </summary>
		public new DataGridCellInfo CurrentCell
		{
			get
			{
				ValidateCurrentCell();
				return base.CurrentCell;
			}
			set => base.CurrentCell = value;
		}

		public new object CurrentItem
		{
			get
			{
				ValidateCurrentCell();
				return base.CurrentItem;
			}
			set => base.CurrentItem = value;
		}

		public bool IsCurrentCellInvalid() => GetValidCellInfo(base.CurrentCell) != base.CurrentCell || GridSelector?.IsSelectionInvalid == true;

		public void ValidateCurrentCell()
		{
			var validCell = GetValidCellInfo(base.CurrentCell);

			if (validCell != base.CurrentCell)
			{
				GridSelector?.ClearSelection();
				// Assigning through the property goes to base.CurrentCell and so raises the
				// current-cell-changed handling.
				this.CurrentCell = validCell;
			}

			if (GridSelector?.IsSelectionInvalid == true) GridSelector.ClearSelection();
		}

		/// <summary>
		/// For example, a RowIndex of 10 with 5 items maps to the last item, or to a null item when
		/// the grid is empty. A row whose slot now holds a different object is swapped for that
		/// object, and the column is kept in both cases.
		/// </summary>
		public DataGridCellInfo GetValidCellInfo(DataGridCellInfo cell)
		{
			if (cell.Item is VirtualRowBase virtualRow)
			{
				if (virtualRow.RowIndex >= Items.Count)
					return new DataGridCellInfo(Items.Count == 0 ? null : Items[Items.Count - 1], cell.Column);

				if (Items[virtualRow.RowIndex] != (object)virtualRow)
					return new DataGridCellInfo(Items[virtualRow.RowIndex], cell.Column);
			}

			return cell;
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			var scroller = this.GetScrollViewer();
			
			scroller.ScrollChanged += (s, e) => {
				if (LastScroll == null)
					LastScroll = Stopwatch.StartNew();
				else LastScroll.Restart();
			};
		}

		public void ApplyTheme(bool init)
		{
			Background = ThemerX.ContainerLowerBrush;

			Resources[AssetResourceKeys.ListItemBackgroundSelectedFocusedBrushKey] = Resources[AssetResourceKeys.ListItemBackgroundSelectedHoverBrushKey] = Resources[AssetResourceKeys.ListItemBorderSelectedFocusedBrushKey] = ThemerX.DataGridSelectionBackgroundBrush;

			if (!_isDetail)
			{
				Resources[AssetResourceKeys.ListHeaderBackgroundNormalBrushKey] = ThemerX.DataGridHeaderBackgroundBrush;
				Resources[AssetResourceKeys.ListHeaderBackgroundDisabledBrushKey] = ThemerX.ContainerLowerBrush;
			}

			var vline = ThemerX.ContainerBorderLowBrush;
			var hline = vline;
			VerticalGridLinesBrush = vline;
			HorizontalGridLinesBrush = hline;

		}

		public DataGridCellEx GetCurrentCellIfMaterialized() => DataGridExtensions.GetCurrentCellIfMaterialized(this) as DataGridCellEx;
		public void ForwardKeyDown(KeyEventArgs args) => this.OnKeyDown(args);

		public void UpdateBackgroundInMaterializedCells()
		{
			foreach (var row in this.FindVisualChildren<DataGridRow>())
			{
				foreach (var cell in row.FindVisualChildren<DataGridCellEx>()) cell.UpdateBackground();
			}
		}

		protected override void OnCurrentCellChanged(EventArgs e)
		{
			ValidateCurrentCell();
		
			// LastValidCurrentCell keeps the most recent cell that was valid, so it survives a
			// move to an invalid cell.
			if (CurrentCell.IsValid)
				LastValidCurrentCell = CurrentCell;

			// When row/column index changes, we consider the column definitively 
			// clicked on and automatically start editing. You can still press ESC to abort it.
			// Note that we can't rely on DataGridCell.PreviewMouseLeftButtonDown
			// for this because most of the time we raise the click ourselves, and
			// in that condition the app is capturing the mouse, so clicks
			// don't reach the DataGridCell.

			if (CurrentCell.Column != LastCurrentCell.Column || CurrentCell.Item != LastCurrentCell.Item)
			{
				LastCurrentCell = CurrentCell;

				// Auto-editing needs IsReadOnly to be cleared after construction, a column and a
				// virtual row, and it can be turned off with SuppressAutoEdit.
				if (!IsReadOnly && CurrentCell.Column != null && CurrentCell.Item is VirtualRowBase && !SuppressAutoEdit)
					BeginEdit();
			}

			base.OnCurrentCellChanged(e);
		}

		public bool SuppressAutoEdit;

		public bool IsEditing
		{
			get
			{
				if (CurrentCell.Column != null)
				{
					// Finds the hosting DataGridCell through the parent of the column's cell
					// content; a cell that has not been built counts as not editing.
					var contentControl = CurrentCell.Column.GetCellContent(CurrentCell.Item)?.Parent as DataGridCell;
					return contentControl?.IsEditing ?? false;
				}
				
				return false;
			}
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			// Ctrl+PageUp/PageDown are taken before the grid can use them and run the first
			// executable command bound to that gesture.
			if (e.Key is Key.PageUp or Key.PageDown && KeyboardManager.Modifiers == ModifierKeys.Control)
			{
				e.Handled = true;

				AllCommands.NonEditorCommandsByGesture[(e.Key, KeyboardManager.Modifiers)]
					.FirstOrDefault(c => c.CanExecute(null, null))?.Execute(null, null);
			}

			base.OnPreviewKeyDown(e);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			HandleLargeScrollKeys(e);
			base.OnKeyDown(e);
		}

		void HandleLargeScrollKeys(KeyEventArgs e)
		{
			if (Items.Count > 0)
			{
				var nextCell = default(DataGridCellInfo?);

				// Document start/end go to the first or last row and stay in the current column
				// (or the first one); line start/end go to the first or last column of the current
				// row.
				if (EditorCommands.MoveToDocumentStart.InputGestures.Matches(e))
					nextCell = new DataGridCellInfo(this.Items[0], this.CurrentColumn ?? this.Columns[0]);
				else if (EditorCommands.MoveToDocumentEnd.InputGestures.Matches(e))
					nextCell = new DataGridCellInfo(this.Items[Items.Count - 1], this.CurrentColumn ?? this.Columns[0]);
				else if (EditorCommands.MoveToLineStart.InputGestures.Matches(e))
					nextCell = new DataGridCellInfo(CurrentCell.Item, this.Columns[0]);
				else if (EditorCommands.MoveToLineEnd.InputGestures.Matches(e))
					nextCell = new DataGridCellInfo(CurrentCell.Item, this.Columns[this.Columns.Count - 1]);

				if (nextCell != null)
				{
					e.Handled = true;
					this.CurrentCell = nextCell.Value;
					this.ScrollIntoView(CurrentCell.Item, CurrentCell.Column);
					// The selection is reset to just the new cell, so the highlight follows the
					// jump.
					this.SelectedCells.Clear();
					this.SelectedCells.Add(nextCell.Value);
				}
			}
		}
		
		public void UpdateDetailColumnWidth(double availableWidth)
		{
			// For example, an available width of 500 with a 30-pixel row header gives 450; it
			// never drops below 100.
			MaxColumnWidth = Math.Max(100, availableWidth - RowHeaderActualWidth - 20);
			Columns[0].Width = MaxColumnWidth;
		}

		protected override Size MeasureOverride(Size availableSize)
		{
			if (_isDetail && Columns.Count == 1)
				UpdateDetailColumnWidth(availableSize.Width);
			else MaxColumnWidth = availableSize.Width * 0.9;

			return base.MeasureOverride(availableSize);
		}

		protected override void OnExecutedCopy(ExecutedRoutedEventArgs args)
		{
			if (!(ClipboardCopying?.Invoke() ?? false))
			{
				base.OnExecutedCopy(args);
			}
		}

		protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			// Records whether the press started in the column header band, which the drag
			// auto-scroll below depends on.
			_headerMouseLeftDown = !_isDetail && e.GetPosition(this).Y < GetHeaderHeight();
			base.OnPreviewMouseLeftButtonDown(e);
		}

		bool _headerMouseLeftDown;

		protected override void OnPreviewMouseMove(MouseEventArgs e)
		{
			// Implement header-column horizontal scroll using mouse position while dragging

			if (_headerMouseLeftDown && e.LeftButton == MouseButtonState.Pressed && !_isDetail)
			{
				var scroller = this.GetScrollViewer();

				if (scroller != null)
				{
					const double edgeTolerance = 20;
					var pos = e.GetPosition(scroller);

					// The scroll step grows with how far the pointer is inside the 20-pixel edge
					// band, divided by 4 on the left and 3 on the right, then passed through
					// Constrain(5, 20).
					if (pos.X < edgeTolerance)
						scroller.ScrollToHorizontalOffset(scroller.HorizontalOffset - ((edgeTolerance - pos.X) / 4).Constrain(5, 20));
					else if (pos.X > scroller.ViewportWidth - edgeTolerance)
						scroller.ScrollToHorizontalOffset(scroller.HorizontalOffset + ((pos.X - scroller.ViewportWidth + edgeTolerance) / 3).Constrain(5, 20));
				}
			}

			base.OnPreviewMouseMove(e);
		}

		public double GetHeaderHeight() => this.FindVisualChild<DataGridColumnHeadersPresenter>()?.ActualHeight ?? 0;
	}
}
