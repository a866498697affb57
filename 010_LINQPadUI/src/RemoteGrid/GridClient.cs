/*
 * Wraps a remote grid data source in a WPF DataGrid hosted inside a GridContainer, and acts as the
 * UI-side client that the grid server calls back through a proxy. Create picks the detail or
 * tabular subclass from the source type. The constructor registers with the server, builds and
 * configures the grid, wires the edit commands, keyboard shortcuts and a deferred copy/export
 * context menu, then applies the theme. EditData asks the server for an edit session, refreshes
 * every row and hands off to FocusBSync to start editing; subclasses supply selection and saving.
 * CurrentEditingElement, set when a cell enters edit, is the state shared by the insert helpers,
 * DiscardChanges and FocusBSync.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
using LINQPad.Drivers;
using LINQPad.ExecutionModel;
using LINQPad.Interop.Excel;
using LINQPad.RemoteGrid;

namespace LINQPad.UI.RemoteGrid;

internal abstract class GridClient : IGridClient, IMarshalAs
{
	public const int MaxColumns = 10000,
	                 MaxColumnsToSlowSize = 20;

	/// <summary>
	/// MaxManualRowHeight becomes each row's MaxHeight when the row loads, so a row can never grow
	/// past 600.
	/// </summary>
	public const double MaxAutoSizeRowHeight = 123, MaxManualRowHeight = 600;

	/// <summary>
	/// Raised only when HeadersInteractivelyAlphabetized or RowHeadersAutoHeight actually changes
	/// value; Dispose drops all subscribers.
	/// </summary>
	public event EventHandler GridOptionsChanged;

	bool _headersInteractivelyAlphabetized;

	public bool HeadersInteractivelyAlphabetized
	{
		get => _headersInteractivelyAlphabetized;
		set
		{
			if (_headersInteractivelyAlphabetized == value) return;
			_headersInteractivelyAlphabetized = value;

			GridOptionsChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public bool RowHeadersAutoHeight
	{
		get => _rowHeadersAutoHeight;
		set
		{
			if (_rowHeadersAutoHeight == value) return;
			_rowHeadersAutoHeight = value;
			// NaN lets WPF size each row to its content; false gives every row a fixed height of
			// 21.5.
			Grid.RowHeight = value ? double.NaN : 21.5;

			GridOptionsChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// The lifted comparison is false when the host is not a GuiAppHost, so editing is off under
	/// any other host.
	/// </summary>
	public static bool EnableEditing => (AppHost.Instance as GuiAppHost)?.Edition >= (AppEdition)2;

	/// <summary>
	/// Returns a new FontFamily instance on each access.
	/// </summary>
	public static FontFamily CellFontFamily => new FontFamily("Verdana");

	protected GridContainer gridContainer;
	internal readonly GridControl Grid;
	/// <summary>
	/// Because _rowHeadersAutoHeight starts true, passing true to the constructor leaves
	/// Grid.RowHeight untouched and raises no event; only false reaches the setter body.
	/// </summary>
	bool _rowHeadersAutoHeight = true, _isReadOnly = true;

	/// <summary>
	/// Kept in a field so Dispose can disconnect the same proxy that was registered with the
	/// server.
	/// </summary>
	Proxy<IGridClient> _proxyClient;

	public readonly VirtualDataSource DataSource;

	/// <summary>
	/// Any source that is neither the detail nor the tabular type throws, so every client is one of
	/// these two subclasses.
	/// </summary>
	public static GridClient Create(VirtualDataSource dataSource, bool colHeadersInteractivelyAlphabetized, bool rowHeadersAutoHeight)
		=> dataSource switch
		{
			VirtualDetailDataSource d => new DetailGridClient(d, colHeadersInteractivelyAlphabetized, rowHeadersAutoHeight),
			VirtualTabularDataSource t => new TabularGridClient(t, colHeadersInteractivelyAlphabetized, rowHeadersAutoHeight),
			_ => throw new NotSupportedException($"Grid type {dataSource.GetType()} not supported.")
		};

	public GridClient(VirtualDataSource dataSource, bool headersInteractivelyAlphabetized, bool rowHeadersAutoHeight)
	{
		_headersInteractivelyAlphabetized = headersInteractivelyAlphabetized;
		DataSource = dataSource;

		_proxyClient = this;
		// Registration is fire-and-forget with errors reported, so the grid is still built if the
		// server call fails.
		GridServer.Run(g => g.SetClient(_proxyClient)).ReportErrors();

		// For a detail grid with a selection, ClipboardCopying returns false so the grid's own
		// copy runs; otherwise GridExporter writes to the clipboard. Column virtualization is on
		// only for tabular grids with more than 50 fields.
		Grid = new GridControl(dataSource.Metadata.IsDetail)
		{
			CellFactory = () => new DataGridCellEx(this),
			ClipboardCopying = () =>
			{
				if (Metadata.IsDetail && HasGridSelection)
					return false;
				
				GridExporter.ExportToClipboard();
				return true;
			},
			EnableColumnVirtualization = Metadata.IsDetail is false && Metadata.Fields.Length > MinColumnsForColumnVirtualization
		};

		Grid.SetValue(VirtualizingStackPanel.VirtualizationModeProperty, VirtualizationMode.Recycling);
		// Example: 20,000 rows × 60 fields = 1,200,000 cells, above 1,000,000, so scrolling snaps
		// by item; 10,000 × 50 = 500,000 scrolls by pixel.
		Grid.SetValue(VirtualizingPanel.ScrollUnitProperty,
			DataSource.Items.Count * DataSource.Metadata.Fields.Length > MaxCellsForPixelScrolling ? ScrollUnit.Item : ScrollUnit.Pixel);

		Grid.ItemsSource = DataSource.Items;

		RowHeadersAutoHeight = rowHeadersAutoHeight;

		// The container starts collapsed; callers reveal it through IsVisible.
		gridContainer = new GridContainer(Grid, Metadata.AllowEditing, Metadata.DetailTypeName).SetVisible(false);

		gridContainer.CommandBindings.Add(new CommandBinding(GridContainer.SaveChangesCommand, (_, _)
			=> SaveChanges()));
		gridContainer.CommandBindings.Add(new CommandBinding(GridContainer.DiscardChangesCommand, (_, _)
			=> DiscardChanges()));
		// These command bindings are enabled only in write mode, but the PreviewKeyDown handler
		// below calls InsertNull and InsertGuid directly, guarded only by CanEditCurrentCell.
		gridContainer.CommandBindings.Add(new CommandBinding(AllCommands.InsertNullIntoGrid, (_, _) => InsertNull(),
			(s, e) => e.CanExecute = WriteModeActive));
		gridContainer.CommandBindings.Add(new CommandBinding(AllCommands.InsertNewLineIntoGrid, (_, _) => InsertNewLine(),
			(s, e) => e.CanExecute = WriteModeActive));
		gridContainer.CommandBindings.Add(new CommandBinding(AllCommands.InsertGuidIntoGrid, (_, _) => InsertGuid(),
			(s, e) => e.CanExecute = WriteModeActive));

		gridContainer.AllowAddRemoveRow = !Metadata.IsDetail;

		// Save/Discard appear only while the data source reports IsDirty.
		gridContainer.SetBinding(GridContainer.ShowSaveDiscardProperty, new Binding(nameof(DataSource.IsDirty))
		{
			Source = dataSource
		});

		// Records the editor and its cell so DiscardChanges can return to that cell and the insert
		// helpers know which editor to write into.
		Grid.PreparingCellForEdit += (s, a) =>
		{
			Grid.SelectedCells.Clear();
			CurrentEditingElement = a.EditingElement;
			CurrentEditingCellInfo = new DataGridCellInfo(a.Row.Item, a.Column);
		};

		Grid.CellEditEnding += async (_, args) =>
		{
			if (args.EditAction == DataGridEditAction.Cancel)
			{
				CurrentEditingElement = null;

				// The 10 ms wait lets the cancel finish before ControlEditedInteractively is
				// cleared; the IsDisposed check covers disposal during that wait.
				await Task.Delay(10);
				if (IsDisposed) return;
				DataSource.ControlEditedInteractively = false;
			}
			else
			{
				var ac = CurrentEditingElement as QuaneniaCellEditor;
				// Only a committed Quanenia editor whose binding has no validation error releases
				// the editing state. For a TextBox editor `ac` is null, `null == false` is false,
				// and the state stays set.
				if (ac?.GetBindingExpression(SyntaxEditor.TextProperty).HasValidationError == false)
				{
					CurrentEditingElement = null;
					DataSource.ControlEditedInteractively = false;
				}
			}
		};

		Grid.LoadingRow += (sender, args) =>
		{
			// The Tag marks row containers that already have a Loaded handler. Recycled containers
			// raise LoadingRow again, and without this check handlers would pile up on each reuse.
			if ("bound".Equals(args.Row.Tag))
				return;
			args.Row.Tag = "bound";

			args.Row.Loaded += (_, _) =>
			{
				args.Row.MaxHeight = MaxManualRowHeight;
				foreach (var t in args.Row.FindVisualChildren<System.Windows.Controls.Primitives.Thumb>())
				{
					t.Height = 5;
				}
			};
		};

		Grid.Loaded += (_, _) =>
		{
			// Makes the first cell current only when there is at least one row and one column, so
			// Items[0] and Columns[0] exist.
			if (dataSource.Count > 0 && Grid.Columns.Any())
				Grid.CurrentCell = new DataGridCellInfo(Grid.Items[0], Grid.Columns[0]);
		};

		Grid.PreviewKeyDown += (_, args) =>
		{
			if (AllCommands.InsertNullIntoGrid.InputGestures.Matches(args))
			{
				args.Handled = true;
				InsertNull();
				return;
			}

			if (AllCommands.InsertGuidIntoGrid.InputGestures.Matches(args))
			{
				args.Handled = true;
				InsertGuid();
				return;
			}

			// Ctrl+Tab moves forward through queries and Ctrl+Shift+Tab moves back; handling the
			// key keeps the grid from using it for cell navigation.
			if (args.Key == Key.Tab && KeyboardManager.Modifiers is ModifierKeys.Control or (ModifierKeys.Control | ModifierKeys.Shift))
			{
				args.Handled = true;
				MainForm.Instance?.CycleQueries(KeyboardManager.Modifiers == ModifierKeys.Control);
			}
		};

		// Both items are assigned by FinishWpfMenu through out parameters, and
		// SetWpfContextMenuOptions depends on that having run first.
		MenuItem miOpenWithoutHeaders = null, miAutoRowHeight = null;

		void FinishWpfMenu(WpfMenuBuilder builder)
		{
			// Example: with a selection the item reads "Open Selected Cells in …"; with no
			// selection it reads "Open in …".
			var selLabel = HasGridSelection ? "Selected Cells " : "";

			builder
				.Add("Copy" + (HasGridSelection ? " Selection" : ""), WpfImages.Copy.ToImage(), () =>
				{
					if (Metadata.IsDetail && HasGridSelection)
						ApplicationCommands.Copy.Execute(null, Grid);
					else
						GridExporter.ExportToClipboard();
				});

			if (!Metadata.IsDetail && HasGridSelection)
			{
				builder.Add("Copy Selection with Headers", WpfImages.Copy.ToImage(), () => GridExporter.ExportToClipboard(true));
			}

			builder
				.AddSeparator()
				.Add(out miOpenWithoutHeaders, "Open " + selLabel + "in " + ExcelHelper.SpreadSheetApplicationName, WpfImages.SpreadsheetImage,
					() => GridExporter.ExportToSpreadsheet())
				.Add("Open " + selLabel + "in " + ExcelHelper.SpreadSheetApplicationName + (HasGridSelection ? " with Headers" : ""),
					WpfImages.SpreadsheetImage, () => GridExporter.ExportToSpreadsheet(includeHeaders: true))
				.Add("Open " + selLabel + "in " + ExcelHelper.SpreadSheetApplicationName + (HasGridSelection ? " with Headers" : "") + " (Plain)",
					WpfImages.SpreadsheetImage, () => GridExporter.ExportToSpreadsheet(includeHeaders: true, treatAsDates: true))
				.AddSeparator()
				.Add("Export " + selLabel + "to .xlsx File", WpfImages.SpreadsheetImage, () => GridExporter.ExportToSpreadsheet(exportToFile: true, includeHeaders: true))
				.Add("Export " + selLabel + "to .xlsx File (Plain)", WpfImages.SpreadsheetImage,
					() => GridExporter.ExportToSpreadsheet(exportToFile: true, includeHeaders: true, treatAsDates: true))
				.Add("Export " + selLabel + "to .csv File", WpfImages.AppearanceGrid.ToImage(), () => GridExporter.ExportToCsv())
				.Add("Export " + selLabel + "to .csv File (Culture-Robust)", WpfImages.AppearanceGrid.ToImage(), () => GridExporter.ExportToCsv(true))
				.Add("Export " + selLabel + "to .html File", WpfImages.HTMLEndTag.ToImage(), () => GridExporter.ExportToHtml())
				.AddSeparator()
				.Add(out miAutoRowHeight, "Auto Row Height", () => RowHeadersAutoHeight = !RowHeadersAutoHeight);
		}

		void SetWpfContextMenuOptions(ContextMenu cm)
		{
			// With no selection, the first Open item and the "with Headers" item have the same
			// label ("Open in …"), so the first one is shown only when cells are selected.
			miOpenWithoutHeaders.SetVisible(HasGridSelection);
			miAutoRowHeight.IsChecked = RowHeadersAutoHeight;
		}

		Grid.ContextMenu = WpfMenuBuilder.CreateDeferred(builder =>
		{
			FinishWpfMenu(builder);
		}, SetWpfContextMenuOptions);

		ApplyTheme(true);
	}

	/// <summary>
	/// The constructor passes init = true. On later theme changes, raising CollectionChanged makes
	/// the rows re-render with the new theme.
	/// </summary>
	public virtual void ApplyTheme(bool init)
	{
		Grid.ApplyTheme(init);
		gridContainer.ApplyTheme(init);

		if (!init)
			DataSource.FireCollectionChanged();
	}

	public abstract UIGridSelection GetGridSelection(bool wholeGrid, bool includeHeaders);
	public abstract bool HasGridSelection { get; }
	protected abstract void SaveChanges();

	/// <summary>
	/// Order matters: the editing cell is made current again, the row edit is cancelled, source
	/// changes are dropped, the grid revalidates, and only then focus is restored.
	/// </summary>
	protected virtual void DiscardChanges()
	{
		if (CurrentEditingElement != null && CurrentEditingCellInfo.IsValid)
			Grid.CurrentCell = CurrentEditingCellInfo;

		Grid.CancelEdit(DataGridEditingUnit.Row);

		DataSource.DiscardChanges();

		Grid.ValidateCurrentCell();
		FocusBSync().ReportErrors();
	}

	/// <summary>
	/// Editing is allowed only when the grid is in edit mode, an editor is recorded and visible,
	/// and a DataField can be resolved for the current cell.
	/// </summary>
	bool CanEditCurrentCell => Grid.IsEditing && CurrentEditingElement != null && CurrentEditingElement.IsVisible && CurrentDataField != null;

	void InsertNewLine()
	{
		if (!CanEditCurrentCell)
			return;

		switch (CurrentEditingElement)
		{
			case TextBox tb:
				// A TextBox editor gets "\r\n", while the syntax editor below gets "\n" at its
				// caret.
				if (tb.CaretIndex == tb.Text.Length)
					tb.AppendText("\r\n");
				else
					tb.Text = tb.Text.Insert(tb.CaretIndex, "\r\n");
				break;
			case QuaneniaCellEditor ae:
				if (!ae.Document.IsReadOnly)
					ae.Document.InsertText(TextChangeTypes.Typing, ae.ActiveView.Selection.CaretOffset, "\n");
				break;
		}
	}

	void InsertGuid()
	{
		if (!CanEditCurrentCell)
			return;

		// For a Guid or Guid? field the whole value is replaced. For other fields the GUID goes in
		// at the caret, or over the selection in the syntax editor.
		var replaceSelection = CurrentDataField.SerializableValueType.CollapseNullable() == typeof(Guid);

		switch (CurrentEditingElement)
		{
			case TextBox tb:
				// In a TextBox any non-empty selection clears the whole text, not just the
				// selected part, before the GUID is added.
				if (tb.SelectedText.Length > 0 || replaceSelection)
					tb.Text = "";
				if (tb.CaretIndex == tb.Text.Length)
					tb.AppendText(Guid.NewGuid().ToString());
				else
					tb.Text = tb.Text.Insert(tb.CaretIndex, Guid.NewGuid().ToString());
				break;
			case QuaneniaCellEditor ae:
				if (!ae.Document.IsReadOnly)
				{
					if (replaceSelection)
						ae.Document.SetText(TextChangeTypes.TextReplacement, Guid.NewGuid().ToString());
					else
					{
						if (ae.ActiveView.Selection.Length > 0)
							ae.ActiveView.ReplaceSelectedText(TextChangeTypes.Typing, Guid.NewGuid().ToString());
						else
							ae.Document.InsertText(TextChangeTypes.Typing, ae.ActiveView.Selection.CaretOffset, Guid.NewGuid().ToString());
					}
				}

				break;
		}
	}

	public const string NullValueText = "null";

	async void InsertNull()
	{
		if (!CanEditCurrentCell)
			return;

		// A non-nullable value type is rejected: an int field refuses null, while int? and string
		// fields accept it.
		if (CurrentDataField.SerializableValueType is {IsValueType: true} && !CurrentDataField.SerializableValueType.IsNullable())
		{
			MBox.ShowError("This field does not accept null values.");
			return;
		}

		switch (CurrentEditingElement)
		{
			case TextBox tb:
				tb.Text = NullValueText;
				break;
			case QuaneniaCellEditor ae:
				// A read-only document is unlocked first only when the underlying cell value is an
				// editable RemoteValue.
				if (ae.Document.IsReadOnly)
				{
					var underlyingValue = DataSource.GetValueByRowAndColumn(ae.Row.RowIndex, ae.Column.ColumnIndex).Value;

					if (underlyingValue is RemoteValue {IsEditable: true} rv)
						ae.Document.IsReadOnly = false;
				}

				ae.Document.SetText(TextChangeTypes.TextReplacement, NullValueText);
				await Task.Delay(10);
				// After a 10 ms wait the document is made writable, whatever its earlier state
				// was.
				ae.Document.IsReadOnly = false;
				break;
			default:
			{
				// Any other editor type gets null written straight into the row. The edit is
				// cancelled first and reopened afterwards so the editor shows the new value.
				if (CurrentVirtualRow is { } row && CurrentIColumn is { } column)
				{
					Grid.CancelEdit();
					row.SetValue(column.ColumnIndex, null, true, true);
					Grid.BeginEdit();
				}

				break;
			}
		}
	}

	static int MaxCellsForPixelScrolling => 1_000_000;

	public VirtualRowBase CurrentVirtualRow => Grid.CurrentCell.Item as VirtualRowBase;
	public IDataGridColumn CurrentIColumn => Grid.CurrentCell.Column as IDataGridColumn;
	/// <summary>
	/// In a detail grid each row stands for one field, so the field comes from the row; in a
	/// tabular grid it comes from the column.
	/// </summary>
	public DataField CurrentDataField => CurrentVirtualRow is VirtualDetailRow { } vdr ? vdr.DataField : CurrentIColumn?.DataField;

	public Proxy<IGridServer> GridServer => DataSource.GridServer;
	public GridMetadata Metadata => DataSource.Metadata;

	public bool IsVisible
	{
		get => UIElement.Visibility == Visibility.Visible;
		set => UIElement.Visibility = value.VisibleOrCollapsed();
	}

	public UIElement UIElement => gridContainer;

	public bool IsReadOnly
	{
		get => _isReadOnly;
		// Sets the backing field and the grid together so they stay equal.
		set => Grid.IsReadOnly = _isReadOnly = value;
	}
	public bool IsDisposed { get; private set; }

	public bool CanEdit() => Metadata.AllowEditing && EnableEditing;
	public bool WriteModeActive => gridContainer.WriteModeActive;

	/// <summary>
	/// The returned IDisposable undoes the dim and read-only state; callers wrap a save in it and
	/// dispose it when the save finishes.
	/// </summary>
	protected IDisposable DisableGridWhileSaving()
	{
		Grid.IsReadOnly = true;
		Grid.Opacity = .5;

		gridContainer.ShowWritingChanges = true;

		return Disposable.Create(() =>
		{
			Grid.IsReadOnly = false;
			Grid.Opacity = 1;

			gridContainer.ShowWritingChanges = false;
		});
	}

	internal IDisposable NotifyProcessing(string text) => gridContainer.NotifyProcessing(text);

	/// <summary>
	/// If editing isn't permitted or the grid is already writable, this only moves focus. If the
	/// server refuses the edit session, or the client is disposed meanwhile, write mode is switched
	/// back off.
	/// </summary>
	public async void EditData()
	{
		if (!CanEdit() || !IsReadOnly)
		{
			await FocusBSync();
			return;
		}

		gridContainer.WriteModeActive = true;

		// this rather ridiculous async scheme is to get the grid to refresh after this method call
		// (because IsReadOnly will change)
		if (!await GridServer.Eval(g => g.StartEditSession()) || IsDisposed)
		{
			gridContainer.WriteModeActive = false;
			return;
		}

		// The grid stays disabled while every row is invalidated and refetched, so it takes no
		// input from stale rows.
		Grid.IsEnabled = false;

		await DataSource.InvalidateAllBSync();

		Grid.ValidateCurrentCell();

		Grid.IsEnabled = true;

		OnEditModeFirstEnabled();
		
		await Task.Delay(MinColumnsForColumnVirtualization);
		await FocusBSync(true);
	}

	protected virtual void OnEditModeFirstEnabled()
	{
	}

	const int MinColumnsForColumnVirtualization = 50;

	/// <summary>
	/// Focus falls through in stages: an empty grid takes focus itself, and a visible editor is
	/// refocused. Otherwise a current cell is found, its row and cell containers are created, and
	/// the cell is focused and, when asked, put into edit.
	/// </summary>
	public async Task FocusBSync(bool beginEdit = false)
	{
		if (Grid.Items.Count == 0)
		{
			Grid.Focus();
			return;
		}
		
		if (CurrentEditingElement != null && CurrentEditingElement.IsVisible)
		{
			CurrentEditingElement.Focus();
			return;
		}

		if (beginEdit)
			Grid.BeginEdit();

		// Fallback order: the single selected cell, then the last valid current cell if its row
		// and column indices are still in range, then the first cell.
		if (!Grid.CurrentCell.IsValid)
		{
			if (Grid.SelectedCells.Count == 1)
				Grid.CurrentCell = Grid.SelectedCells[0];

			if (!Grid.CurrentCell.IsValid)
				if (Grid.LastValidCurrentCell.IsValid &&
				    Grid.LastValidCurrentCell.Item is VirtualRowBase lvcr && lvcr.RowIndex < Grid.Items.Count &&
				    Grid.LastValidCurrentCell.Column is IDataGridColumn lvcidgc && lvcidgc.ColumnIndex < Grid.Columns.Count)
				{
					Grid.CurrentCell = Grid.LastValidCurrentCell;
				}

			if (!Grid.CurrentCell.IsValid)
				Grid.CurrentCell = new DataGridCellInfo(Grid.Items[0], Grid.Columns[0]);
		}

		var rowIndex = (Grid.CurrentCell.Item as VirtualRowBase)?.RowIndex ?? 0;

		// In a detail grid rows are fields, so the first writable index picks a row here; in a
		// tabular grid it picks a column instead. Example: a tabular grid with
		// FirstWritableColumnIndex 2 and current column 0 starts editing in column 2.
		if (rowIndex == 0 & beginEdit)
			if (Grid.CurrentCell.Item is VirtualDetailRow)
				rowIndex = Metadata.FirstWritableColumnIndex ?? 0;

		var row = (Grid.ItemContainerGenerator.ContainerFromIndex(rowIndex) as DataGridRow);

		// With virtualization the row container may not exist yet, so the row is scrolled into
		// view and the lookup is retried once after a background yield.
		if (row == null)
		{
			Grid.ScrollIntoView(Grid.CurrentCell.Item);
			await DispatcherExtensions.YieldBackground();
			row = (Grid.ItemContainerGenerator.ContainerFromIndex(rowIndex) as DataGridRow);
		}

		if (row == null)
			return;

		var cellsPresenter = row.FindVisualChild<System.Windows.Controls.Primitives.DataGridCellsPresenter>();

		if (cellsPresenter == null)
		{
			await DispatcherExtensions.YieldBackground();
			cellsPresenter = row.FindVisualChild<System.Windows.Controls.Primitives.DataGridCellsPresenter>();
		}

		if (cellsPresenter == null)
			return;

		var colIndex = (Grid.CurrentCell.Column as IDataGridColumn)?.ColumnIndex ?? 0;

		if (colIndex == 0 & beginEdit)
			if (Grid.CurrentCell.Item is VirtualTabularRow)
				colIndex = Metadata.FirstWritableColumnIndex ?? 0;

		var cell = cellsPresenter.ItemContainerGenerator.ContainerFromIndex(colIndex) as DataGridCell;

		if (cell == null)
		{
			await DispatcherExtensions.YieldBackground();
			cell = cellsPresenter.ItemContainerGenerator.ContainerFromIndex(colIndex) as DataGridCell;
		}

		if (cell == null)
			return;

		cell.Focus();

		if (beginEdit)
		{
			Grid.BeginEdit();
			// The yield gives PreparingCellForEdit time to record the editor. If that editor is
			// visible it takes focus; otherwise the cell is just selected.
			await DispatcherExtensions.YieldBackground();
			if (CurrentEditingElement != null && CurrentEditingElement.IsVisible)
			{
				CurrentEditingElement.Focus();
				return;
			}
		}

		cell.IsSelected = true;
	}

	public ScrollViewer GetScrollViewer() => Grid.GetScrollViewer();

	public FrameworkElement CurrentEditingElement { get; private set; }
	public DataGridCellInfo CurrentEditingCellInfo { get; private set; }

	public void SetEditorMessage(string message) => gridContainer.SetEditorMessage(message);
	/// <summary>
	/// Server-side item updates are forwarded to the data source by index.
	/// </summary>
	void IGridClient.ItemUpdated(int itemIndex) => DataSource.ItemUpdatedOnServer(itemIndex);

	public async Task RemoveRemoteAsync()
	{
		// Waits at most 500 ms, and any error is swallowed so removal never throws to the caller.
		await GridServer.Run(g => g.RemoveRemote()).WithTimeout(500).OnAnyError(true).CAF();
	}

	public virtual async void Dispose()
	{
		// A repeated Dispose call returns at once, so the proxy is disconnected only once.
		if (IsDisposed)
			return;
		IsDisposed = true;

		GridOptionsChanged = null;
		_proxyClient?.Disconnect();
	}

	internal GridExporter GridExporter => new GridExporter(this);

	/// <summary>
	/// Tells the marshalling layer to expose this object only as IGridClient.
	/// </summary>
	Type IMarshalAs.MarshalAs => typeof(IGridClient);
}
