/*
 * Supplies a grid check-box column that other columns can drive through IDataGridColumn, asking it
 * directly for display and editing elements. Display elements are wrapped in a CheckWrapper.
 * Editing check boxes on virtual rows record interactive edits on the row's source and send Copy
 * to the grid's clipboard export.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LINQPad.RemoteGrid;

namespace LINQPad.UI.RemoteGrid;

class CheckBoxColumnEx : DataGridCheckBoxColumn, IDataGridColumn {
	public readonly GridClient GridClient;

	FrameworkElement IDataGridColumn.GenerateElement (DataGridCell cell, object dataItem) => GenerateElement(cell, dataItem);
	FrameworkElement IDataGridColumn.GenerateEditingElement (DataGridCell cell, object dataItem) => GenerateEditingElement(cell, dataItem);
	object IDataGridColumn.PrepareCellForEdit (FrameworkElement editingElement, RoutedEventArgs editingEventArgs) => PrepareCellForEdit(editingElement, editingEventArgs);

	public int ColumnIndex { get; private set; }
	public DataField DataField { get; private set; }

	public CheckBoxColumnEx (GridClient gridClient, int columnIndex, DataField dataField = null) {
		GridClient = gridClient;
		ColumnIndex = columnIndex;
		DataField = dataField;
		// Without a DataField the column stays editable; otherwise the field's IsReadOnly decides.
		IsReadOnly = dataField?.IsReadOnly ?? false;
	}

	protected override FrameworkElement GenerateElement (DataGridCell cell, object dataItem) {
		var checkBox = base.GenerateElement(cell, dataItem);

		// A generated check box may already have a parent. If that parent is a CheckWrapper it is
		// returned as is; any other parent is detached first, so the new wrapper can take the box
		// as its child.
		if (checkBox.Parent != null) {
			if (checkBox is CheckBox && checkBox.Parent is CheckWrapper wrapper) return wrapper;
			checkBox.SetParent(null);
		}

		return new CheckWrapper(checkBox);
	}

	protected override FrameworkElement GenerateEditingElement (DataGridCell cell, object dataItem) {
		return ColumnHelper.GenerateElementSafe(() => {
			var checkBox = (CheckBox) base.GenerateEditingElement(cell, dataItem);

			if (dataItem is VirtualRowBase rb) {
				// The flag stays true from a click until the box loses focus.
				checkBox.Click += (s, e) => rb.SourceUntyped.ControlEditedInteractively = true;
				checkBox.LostFocus += (sender, args) => rb.SourceUntyped.ControlEditedInteractively = false;

				// Copy while the check box has focus runs the grid's clipboard export and is
				// marked handled. CanExecute always reports true, so the command stays enabled.
				var cb = new CommandBinding(ApplicationCommands.Copy);

				cb.Executed += (s, e) => {
					GridClient.GridExporter.ExportToClipboard(false);
					e.Handled = true;
				};

				cb.CanExecute += (s, e) => {
					e.CanExecute = true;
					e.Handled = true;
				};

				checkBox.CommandBindings.Add(cb);
			}

			return checkBox;
		});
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
