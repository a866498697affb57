/*
 * Builds a WPF data grid over a VirtualTabularDataSource and routes editing, sorting and deletion
 * through it. The constructor creates one column per metadata field, then sets row-header glyph
 * and save-error detail templates and binds the add-row and delete-rows commands. Clicking a
 * header with no modifier keys sorts in the background, and the header context menu toggles
 * alphabetical column order and column freezing. Save, add and delete each commit the pending edit
 * first, disable the grid while the data source works, check IsDisposed after awaits, and then
 * move the current cell to a relevant row.
 */
using System.Threading.Tasks;
using LINQPad.RemoteGrid;
using QuaneniaSoftware.Windows.Controls.DataGrid;
using static System.Windows.FrameworkElement;

namespace LINQPad.UI.RemoteGrid;

/// <summary>A data grid client that connects to VirtualTabularDataSource.</summary>
class TabularGridClient : GridClient
{
	public new VirtualTabularDataSource DataSource => (VirtualTabularDataSource)base.DataSource;
	public VirtualTabularRow CurrentRow => Grid.CurrentItem as VirtualTabularRow;

	public TabularGridClient (VirtualTabularDataSource source, bool headersInteractivelyAlphabetized, bool rowHeadersAutoHeight) : base (source, headersInteractivelyAlphabetized, rowHeadersAutoHeight)
	{
		// Columns must exist before UpdateColumnOrder, which returns early while the grid has no
		// columns.
		CreateColumns();

		if (headersInteractivelyAlphabetized) UpdateColumnOrder();

		var totalCells = DataSource.Count * Metadata.Fields.Length;

		Grid.RowHeaderWidth = 20;
		
		// The row header shows a 16x16 image that GridRowGlyphConverter picks from the owning row
		// item's GridRowState.
		Grid.RowHeaderTemplate = new DataTemplate()
			.WithVisualTree(new FrameworkElementFactory(typeof(Image))
				.AddSetter(MarginProperty, new Thickness(2, 0, 0, 0))
				.AddSetter(HeightProperty, 16.0)
				.AddSetter(WidthProperty, 16.0)
				.AddBinding(Image.SourceProperty, new Binding("Item.GridRowState") { Converter = GridRowGlyphConverter.Instance }.ToAncestor<DataGridRow>()));

		// The details area shows the row item's RowSaveError as wrapping red text sized to the
		// grid's width. Its right padding is RowHeaderWidth + 30, so 50 with the width set above.
		Grid.RowDetailsTemplate = new DataTemplate()
			.WithVisualTree(new FrameworkElementFactory(typeof(TextBlock))
				.AddSetter(TextBlock.PaddingProperty, new Thickness(4, 3, Grid.RowHeaderWidth + 30, 3))
				.AddSetter(HorizontalAlignmentProperty, HorizontalAlignment.Left)
				.AddSetter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)
				.BindToTheme(TextBlock.ForegroundProperty, "RedTextBrush")
				.AddBinding(WidthProperty, new Binding("ActualWidth").ToAncestor<ThemedDataGrid>())
				.AddBinding(TextBlock.TextProperty, new Binding("Item.RowSaveError").ToAncestor<DataGridRow>()));

		gridContainer.CommandBindings.Add(new CommandBinding(AllCommands.AddRowToGrid, (sender, args) => AddRowBSync()));
		gridContainer.CommandBindings.Add(new CommandBinding(AllCommands.DeleteRowsFromGrid, (sender, args) => DeleteRowsBSync()));
	}

	/// <summary>
	/// Each loaded row's details visibility is bound to its item's RowSaveErrorVisibility, and the
	/// mode is set to Visible so that binding decides. The collection-changed event makes the grid
	/// reload rows, so rows that already exist pass through LoadingRow and get the binding.
	/// </summary>
	protected override void OnEditModeFirstEnabled()
	{
		Grid.LoadingRow += (sender, args) =>
		{
			args.Row.SetBinding(DataGridRow.DetailsVisibilityProperty, new Binding("Item.RowSaveErrorVisibility").ToSelf());
		};

		Grid.RowDetailsVisibilityMode = DataGridRowDetailsVisibilityMode.Visible;
		Grid.AreRowDetailsFrozen = true;

		DataSource.FireCollectionChanged();
	}

	void CreateColumns()
	{
		// The header style derives from the theme's column header style and adds sort-on-click.
		// Its padding moves ThemerX.TextBottomMarginAdjustment from the top to the bottom.
		var stylePassedToFirstTimeThemeLoad = (Style)Application.Current.TryFindResource(DataGridResourceKeys.DataGridColumnHeaderStyleKey);
		var headerStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader), stylePassedToFirstTimeThemeLoad);

		headerStyle.Setters.Add(new EventSetter(System.Windows.Controls.Primitives.DataGridColumnHeader.ClickEvent, new RoutedEventHandler(ColumnHeader_Click)));
		headerStyle.Setters.Add(new Setter(System.Windows.Controls.Control.PaddingProperty,
			new Thickness(0, 3 - ThemerX.TextBottomMarginAdjustment, 0, 2.5 + ThemerX.TextBottomMarginAdjustment)));

		System.Windows.Controls.MenuItem miAlphebetize = null;
		System.Windows.Controls.MenuItem miFreeze = null;
		System.Windows.Controls.MenuItem miUnfreeze = null;

		// The menu items are captured through out variables so the opening callback can refresh
		// their state for the clicked header. Freezing sets FrozenColumnCount to DisplayIndex + 1,
		// so a header at display index 2 freezes the first three columns. Freezing is enabled only
		// for headers that are not already frozen.
		var miHeader = WpfMenuBuilder.CreateDeferred<System.Windows.Controls.Primitives.DataGridColumnHeader>(builder =>
				builder.Add(out miAlphebetize, "Alphabetize Columns", onClick: _ =>
				{
					HeadersInteractivelyAlphabetized = !HeadersInteractivelyAlphabetized;
					UpdateColumnOrder();
				})
				.AddSeparator()
				.Add(out miFreeze, "Freeze Column", onClick: header => Grid.FrozenColumnCount = header.DisplayIndex + 1)
				.Add(out miUnfreeze, "Unfreeze Columns", onClick: header => Grid.FrozenColumnCount = 0)
			,
			(menu, header) =>
			{
				miAlphebetize.IsChecked = HeadersInteractivelyAlphabetized;
				miFreeze.IsEnabled = header.DisplayIndex >= Grid.FrozenColumnCount;
				miUnfreeze.IsEnabled = Grid.FrozenColumnCount > 0;
			}
		);

		headerStyle.Setters.Add(new Setter(FrameworkElement.ContextMenuProperty, miHeader));

		int colIndex = 0;

		foreach (var field in Metadata.Fields)
		{
			int index = colIndex;

			// Creation stops once index exceeds MaxColumns, so at most MaxColumns + 1 columns
			// exist.
			if (index > MaxColumns) return;

			// Enum values take precedence over the field kind. Flags fields get a three-state
			// check box, and Bool fields get a two-state one.
			IDataGridColumn column =
				field.EnumValues != null ? new ComboBoxColumnEx(index, field) :
				field.Kind is DataFieldKind.Bool or DataFieldKind.Flags ? new CheckBoxColumnEx(this, index, field) { IsThreeState = field.Kind == DataFieldKind.Flags } :
				field.Kind is DataFieldKind.File or DataFieldKind.Color ? new LinkColumn(this, index, field) :
				field.Kind == DataFieldKind.Flex ? new FlexColumn(this, index, field) :
				new TextColumnEx(this, index, field) { FontFamily = GridClient.CellFontFamily };

			column.Header = field.HeaderText;
			column.HeaderTemplate = new DataTemplate().WithVisualTree(new FrameworkElementFactory(typeof(TextBlock))
				.AddBinding(TextBlock.TextProperty, new Binding("Header") { Source = column }));
			column.HeaderStyle = headerStyle;

			switch (column)
			{
				case DataGridCheckBoxColumn cb: Grid.ApplyThemedStyle(cb, HorizontalAlignment.Center); break;
				case ComboBoxColumnEx c1: c1.ItemsSource = field.EnumValues; break;
			}

			// The path is PropertyValuePrefix plus the field index, so column N reads the row's
			// Nth value. Edits commit on lost focus, and null is shown as NullValueText.
			column.Binding = new Binding($"{VirtualDataSource.PropertyValuePrefix}{index}")
			{
				Converter = new GridValueConverter(this),
				UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
				TargetNullValue = NullValueText
			};

			Grid.Columns.Add((DataGridColumn)column);

			colIndex++;
		}
	}

	/// <summary>
	/// Only a click with no modifier keys sorts and marks the event handled. Other clicks keep the
	/// grid's default header handling.
	/// </summary>
	void ColumnHeader_Click(object sender, RoutedEventArgs args)
	{
		if (sender is not System.Windows.Controls.Primitives.DataGridColumnHeader header) return;

		if (header.Column is IDataGridColumn col)
			if (LINQPad.KeyboardManager.Modifiers == ModifierKeys.None)
			{
				args.Handled = true;
				SortColumn(col.ColumnIndex);
			}
	}

	/// <summary>
	/// Fields are filtered to indexes below the column count because column creation can stop at
	/// MaxColumns. For example, headers B, A, C at indexes 0, 1, 2 get display indexes 1, 0, 2 when
	/// alphabetized.
	/// </summary>
	void UpdateColumnOrder()
	{
		if (Grid.Columns.Count == 0) return; // no columns in grid (yet)

		if (HeadersInteractivelyAlphabetized)
		{
			int i = 0;

			foreach (var r in Metadata.Fields.Where(f => f.Index < Grid.Columns.Count).OrderBy(f => f.HeaderText)) Grid.Columns[r.Index].DisplayIndex = i++;
		}
		else
		{
			foreach (var r in Metadata.Fields.Where(f => f.Index < Grid.Columns.Count)) Grid.Columns[r.Index].DisplayIndex = r.Index;
		}
	}

	/// <summary>
	/// Sorting runs only when there are no unsaved edits and at least one row, which also keeps
	/// Items[0] below valid.
	/// </summary>
	async void SortColumn (int colIndex)
	{
		if (!DataSource.IsDirty && !DataSource.ModifiedRows.Any() && Grid.Items.Count != 0)
		{
			var sortTask = DataSource.SortBSync(colIndex);

			Grid.IsEnabled = false;

			// The processing notice appears only if the sort takes longer than 200 ms. A null in
			// using is allowed and disposes nothing.
			var winner = await Task.WhenAny(sortTask, Task.Delay(200));

			if (IsDisposed) return;

			string error;

			using (winner == sortTask ? null : NotifyProcessing("Sorting " + Grid.Items.Count.ToString("N0") + " rows..."))
			{
				error = await sortTask;
			}

			if (IsDisposed) return;

			Grid.IsEnabled = true;
			if (!string.IsNullOrEmpty(error)) MBox.ShowError(error);

			// After sorting, the current cell moves to the first row in the sorted column.
			Grid.CurrentCell = new DataGridCellInfo(Grid.Items[0], Grid.Columns[colIndex]);

			DataSource.ControlEditedInteractively = false;

			await FocusBSync();
		}
	}

	public override UIGridSelection GetGridSelection (bool wholeGrid, bool includeHeaders) => Grid.GridSelector.GetUIGridSelection(wholeGrid, includeHeaders);
	public override bool HasGridSelection => Grid.GridSelector.HasSelection;

	protected override void SaveChanges() => SaveChangesInternalBSync().ReportErrors();

	/// <summary>
	/// Returns true only when the data source saves successfully. On failure, after a short delay
	/// it selects the modified row with the lowest ItemIndex, keeping the current column or falling
	/// back to column 0, and reopens editing. If that row is the last item, it waits 100 ms and
	/// then scrolls to the end.
	/// </summary>
	async Task<bool> SaveChangesInternalBSync()
	{
		if (!Metadata.AllowEditing || Grid.IsReadOnly) return false;

		if (!Grid.CommitEdit(DataGridEditingUnit.Cell, true)) return false;

		using (DisableGridWhileSaving())
		{
			if (await DataSource.SaveChangesBSync())
				return true;
		}

		if (IsDisposed) return false;

		await Task.Delay(10);
		if (IsDisposed) return false;

		Grid.SelectedCells.Clear();

		// Go to location of error
		var firstItemInError = DataSource.ModifiedRows.OrderBy(r => r.ItemIndex).FirstOrDefault();

		Grid.CurrentCell = new DataGridCellInfo(firstItemInError, Grid.CurrentColumn ?? Grid.Columns[0]);

		Grid.BeginEdit();

		if (firstItemInError is not null && firstItemInError.ItemIndex == DataSource.Items.Count - 1)
		{
			await Task.Delay(100);
			Grid.ScrollToEnd();
		}

		return false;
	}

	/// <summary>
	/// A trailing new row that is still unsaved is saved first, and adding stops if that save
	/// fails. The new row's edit starts in the first writable column, or column 0 when none is
	/// given.
	/// </summary>
	async void AddRowBSync()
	{
		if (!Metadata.AllowEditing || Grid.IsReadOnly) return;

		if (!Grid.CommitEdit(DataGridEditingUnit.Row, true)) return;

		// If there's a row that's already an Added row, that still isn't saved, save first.
		if (DataSource.Items.Count > 0 && DataSource.Items[DataSource.Items.Count - 1] is VirtualTabularRow vr && vr.IsNewRow)
			if (!await SaveChangesInternalBSync() || IsDisposed) return;

		var row = DataSource.AddNewItem();
		
		await Task.Delay(10);
		if (IsDisposed) return;

		Grid.SelectedCells.Clear();
		Grid.CurrentCell = new DataGridCellInfo(row, Grid.Columns[Metadata.FirstWritableColumnIndex.GetValueOrDefault()]);

		Grid.BeginEdit();
	}

	async void DeleteRowsBSync()
	{
		await DeleteRowsInternalBSync();
		
		if (IsDisposed) return;

		Grid.BeginEdit();

		await Task.Delay(10);
		await FocusBSync();
	}
	
	/// <summary>
	/// Returns without deleting in any of these cases: there are no rows, the commit fails, the
	/// current cell is invalid (it is validated instead), nothing is selected, or a new row is
	/// pending.
	/// </summary>
	async Task DeleteRowsInternalBSync()
	{
		if (Grid.Items.Count == 0 || !Grid.CommitEdit(DataGridEditingUnit.Cell, true)) return;

		if (Grid.IsCurrentCellInvalid())
		{
			Grid.ValidateCurrentCell();
			return;
		}

		if (Grid.GridSelector.RectangularSelection == null && CurrentRow == null) return;

		if (DataSource.Items.OfType<VirtualTabularRow>().Any(r => r.IsNewRow))
		{
			MBox.ShowError("There's a new pending row. Discard changes before deleting.");
			return;
		}

		// When everything is selected, all rows are deleted. With no rectangle, only the current
		// row is deleted. Otherwise the range from RowStart to RowEnd is inclusive, so rows 3 to 5
		// give [3, 4, 5].
		int[] rowsToDelete =
			Grid.GridSelector.IsAllSelected ? Enumerable.Range(0, Grid.Items.Count).ToArray() :
			Grid.GridSelector.RectangularSelection == null ? CurrentRow.RowIndex.ArrayOfOne() :
			Enumerable.Range(Grid.GridSelector.RectangularSelection.RowStart, Grid.GridSelector.RectangularSelection.RowEnd - Grid.GridSelector.RectangularSelection.RowStart + 1).ToArray();

		if (MBox.Show($"Delete {rowsToDelete.Length} row{(rowsToDelete.Length == 1 ? "" : "s")}?", MessageIcon.Question, MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;

		string errorMessage;

		using (DisableGridWhileSaving())
		{
			errorMessage = await DataSource.DeleteRowBSync(rowsToDelete);
		}

		Grid.ValidateCurrentCell();

		if (errorMessage != null)
		{
			MBox.ShowError(errorMessage);
			return;
		}

		// The current cell moves to the first deleted index, clamped to the last remaining row.
		// Deleting rows 8 and 9 out of 10 gives Min(7, 8), which is 7.
		if (Grid.Items.Count > 0)
		{
			var nextRow = DataSource.Items[Math.Min(DataSource.Count - 1, rowsToDelete[0])];
			Grid.CurrentCell = new DataGridCellInfo(nextRow, Grid.Columns[Metadata.FirstWritableColumnIndex.GetValueOrDefault()]);
		}
	}
}
