/*
 * Chooses cell by cell which of four inner columns renders a value. RemoteValues flagged as links
 * use the link column and bools use the check-box column. Enum fields of detail rows use the
 * combo-box column while the grid is editing, and everything else uses the text column. The inner
 * columns are created once and share this column's Binding, which is copied into the chosen one
 * before each use. Under recycling row virtualization, cells get a FlexElement that swaps its
 * child whenever the row changes, because a recycled cell receives a new row without its element
 * being regenerated.
 */
using System.Windows;
using System.Windows.Controls;
using LINQPad.RemoteGrid;

namespace LINQPad.UI.RemoteGrid;

class FlexColumn : DataGridBoundColumn, IDataGridColumn {
	/// <summary>
	/// Creates at most one element of each kind on first need and reuses it, so a recycled cell
	/// moving between text, bool and link values switches among cached children. The combo box is
	/// never chosen here.
	/// </summary>
	private class FlexElement : Decorator {
		private FlexColumn _column;
		private FrameworkElement _textElement;
		private FrameworkElement _checkBoxElement;
		private FrameworkElement _linkElement;

		public FlexElement (FlexColumn flexColumn) {
			_column = flexColumn;

			// Only a VirtualRowBase context changes the child; any other DataContext leaves the
			// previous child in place.
			DataContextChanged += (sender, args) => {
				if (DataContext is VirtualRowBase row) {
					var rv = row.GetValueDecorator(_column.ColumnIndex).Value;
					FrameworkElement elem;

					switch (rv) {
						case RemoteValue { IsLink: true }: { 
							elem = _linkElement ??= GetElement(row);
							break;
						}
						case bool: {
							elem = _checkBoxElement ??= GetElement(row);
							break;
						}
						default: {
							elem = _textElement ??= GetTextElement(row);
							break;
						}
					}

					Child = elem;
				}
			};
		}

		private FrameworkElement GetElement (VirtualRowBase row) => _column.GetParentColumn(row).GenerateElement(null, row);

		private FrameworkElement GetTextElement (VirtualRowBase row) {
			IDataGridColumn col = _column._textColumn;
			col.Binding = _column.Binding;
			return col.GenerateElement(null, row);
		}
	}

	public readonly GridClient GridClient;

	private TextColumnEx _textColumn;
	private CheckBoxColumnEx _checkBoxColumn;
	private ComboBoxColumnEx _comboBoxColumn;
	private LinkColumn _linkColumn;
	/// <summary>
	/// Null until the first check-box use, so the themed style is applied then and again only when
	/// the dark-theme state flips.
	/// </summary>
	private bool? _lastDarkCheckBoxColumn;
	private bool _recyclingVirtualizationEnabled;

	FrameworkElement IDataGridColumn.GenerateElement (DataGridCell cell, object dataItem) => GenerateElement(cell, dataItem);
	FrameworkElement IDataGridColumn.GenerateEditingElement (DataGridCell cell, object dataItem) => GenerateEditingElement(cell, dataItem);
	object IDataGridColumn.PrepareCellForEdit (FrameworkElement editingElement, RoutedEventArgs editingEventArgs) => PrepareCellForEdit(editingElement, editingEventArgs);
	DataField IDataGridColumn.DataField => null;
	public int ColumnIndex { get; private set; }

	public FlexColumn (GridClient gridClient, int index, DataField dataField = null) {
		GridClient = gridClient;
		ColumnIndex = index;
		_textColumn = new TextColumnEx(GridClient, index, dataField);
		_checkBoxColumn = new CheckBoxColumnEx(GridClient, index, dataField);
		_comboBoxColumn = new ComboBoxColumnEx(index, dataField);
		_linkColumn = new LinkColumn(GridClient, index);
		
		IsReadOnly = dataField?.IsReadOnly ?? false;
		// Read once here; later changes to the grid's virtualization settings do not reach this
		// column.
		_recyclingVirtualizationEnabled = GridClient.Grid.EnableRowVirtualization && gridClient.Grid.GetValue(VirtualizingStackPanel.VirtualizationModeProperty) is VirtualizationMode mode && mode == VirtualizationMode.Recycling;
	}

	private IDataGridColumn GetParentColumn (VirtualRowBase row) {
		// Without a row there is no value to inspect, so text is the fallback.
		if (row == null) return _textColumn;

		var value = row.GetValueDecorator(ColumnIndex);
		var rv = value.Value;
		IDataGridColumn col;

		if (rv is RemoteValue { IsLink: true }) {
			col = _linkColumn;
		}
		else if (rv is bool) {
			col = _checkBoxColumn;
		}
		else {
			// A detail row's enum field becomes a combo box only while the grid is in edit mode;
			// otherwise it renders as text.
			col = GridClient.Grid.IsEditing && row is VirtualDetailRow { DataField.EnumValues: not null } ? _comboBoxColumn : _textColumn;
		}

		col.Binding = Binding;

		if (col is DataGridCheckBoxColumn checkBoxColumn) {
			if (_lastDarkCheckBoxColumn != ThemerX.IsDark) {
				_lastDarkCheckBoxColumn = ThemerX.IsDark;
				// Detail views align check boxes left, and other views center them.
				GridClient.Grid.ApplyThemedStyle(checkBoxColumn, GridClient.Metadata.IsDetail ? HorizontalAlignment.Left : HorizontalAlignment.Center);
			}
		}

		return col;
	}

	protected override FrameworkElement GenerateElement (DataGridCell cell, object dataItem) {
		if (_recyclingVirtualizationEnabled)
			return new FlexElement(this);

		return ColumnHelper.GenerateElementSafe(() => GetParentColumn(dataItem as VirtualRowBase).GenerateElement(cell, dataItem));
	}

	protected override FrameworkElement GenerateEditingElement (DataGridCell cell, object dataItem) {
		return ColumnHelper.GenerateElementSafe(() => GetParentColumn(dataItem as VirtualRowBase).GenerateEditingElement(cell, dataItem));
	}

	protected override object PrepareCellForEdit (FrameworkElement editingElement, RoutedEventArgs editingEventArgs) {
		// The editing element arrives without its data item, so the row is recovered from the
		// DataContext of the hosting DataGridCell.
		var cell = editingElement.FindParent<DataGridCell>();
		var row = cell.DataContext as VirtualRowBase;
		return GetParentColumn(row).PrepareCellForEdit(editingElement, editingEventArgs);
	}

	object IDataGridColumn.Header {
		get => Header;
		set => Header = value;
	}
	Style IDataGridColumn.HeaderStyle {
		get => HeaderStyle;
		set => HeaderStyle = value;
	}
	DataTemplate IDataGridColumn.HeaderTemplate {
		get => HeaderTemplate;
		set => HeaderTemplate = value;
	}
}
