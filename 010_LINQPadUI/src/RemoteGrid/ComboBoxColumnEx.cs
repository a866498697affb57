/*
 * Supplies a grid combo-box column usable through IDataGridColumn. Display combo boxes get the
 * shared cell font and a tight margin and are wrapped in a ComboWrapper. Editing combo boxes take
 * the application's ComboBox style with square corners. On detail rows whose field has enum
 * values, they list those values.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using LINQPad.RemoteGrid;

namespace LINQPad.UI.RemoteGrid;

class ComboBoxColumnEx : DataGridComboBoxColumn, IDataGridColumn {
	FrameworkElement IDataGridColumn.GenerateElement (DataGridCell cell, object dataItem) => GenerateElement(cell, dataItem);
	FrameworkElement IDataGridColumn.GenerateEditingElement (DataGridCell cell, object dataItem) => GenerateEditingElement(cell, dataItem);
	object IDataGridColumn.PrepareCellForEdit (FrameworkElement editingElement, RoutedEventArgs editingEventArgs) => PrepareCellForEdit(editingElement, editingEventArgs);

	public int ColumnIndex { get; private set; }
	public DataField DataField { get; private set; }
	/// <summary>
	/// Hides the base Binding so that a binding assigned under this name goes to TextBinding, which
	/// binds the combo box's Text rather than its selected item.
	/// </summary>
	public new BindingBase Binding { get => TextBinding; set => TextBinding = value; }

	public ComboBoxColumnEx (int columnIndex, DataField dataField = null) {
		ColumnIndex = columnIndex;
		DataField = dataField;
		IsReadOnly = dataField?.IsReadOnly ?? false;
	}

	protected override FrameworkElement GenerateElement (DataGridCell cell, object dataItem) {
		var comboBox = base.GenerateElement(cell, dataItem);

		if (comboBox is ComboBox comboResult) {
			comboResult.Margin = new Thickness(1, -1, 0, -1);
			comboResult.FontFamily = GridClient.CellFontFamily;
		}

		// Same reuse rule as for check boxes: an existing ComboWrapper parent is returned, and any
		// other parent is detached before wrapping.
		if (comboBox.Parent != null) {
			if (comboBox is ComboBox && comboBox.Parent is ComboWrapper wrapper) return wrapper;
			comboBox.SetParent(null);
		}

		return new ComboWrapper(comboBox);
	}

	protected override FrameworkElement GenerateEditingElement (DataGridCell cell, object dataItem) {
		return ColumnHelper.GenerateElementSafe(() => {
			var comboBox = (ComboBox) base.GenerateEditingElement(cell, dataItem);
			// Assigns the style resource registered under the ComboBox type key, so the editor
			// looks like other combo boxes in the application.
			comboBox.Style = (Style) Application.Current.FindResource(typeof(ComboBox));
			comboBox.FontFamily = GridClient.CellFontFamily;
			comboBox.Margin = new Thickness(-3, -3, -3, -3);
			comboBox.Padding = new Thickness(2, 0.5, 0, 1);
			// A zero corner radius in the editor's own resources squares off its button border
			// inside the cell.
			comboBox.Resources[QuaneniaSoftware.Windows.Themes.AssetResourceKeys.ButtonBorderNormalCornerRadiusKey] = new CornerRadius(0d);

			// Only detail rows whose field has enum values get an ItemsSource here; other rows
			// keep what the base column supplied.
			if (dataItem is VirtualDetailRow { DataField.EnumValues: not null } row) comboBox.ItemsSource = row.DataField.EnumValues;

			return comboBox;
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
