/*
 * Renders read-only hyperlink cells. A click or a Space keypress asks the script's remote side to
 * handle the link, then marks the cached cell value as visited. OpenLink works out which field and
 * item the current grid row represents and evaluates HandleLinkClick through the GridServer while
 * a notice is shown. It then writes the returned text back into the row's cache.
 */
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using LINQPad.RemoteGrid;

namespace LINQPad.UI.RemoteGrid;

class LinkColumn : DataGridBoundColumn, IDataGridColumn {
	public readonly GridClient GridClient;

	public string LastMeasureText;
	public double? LastMeasureTextWidth;

	FrameworkElement IDataGridColumn.GenerateElement (DataGridCell cell, object dataItem) => GenerateElement(cell, dataItem);
	FrameworkElement IDataGridColumn.GenerateEditingElement (DataGridCell cell, object dataItem) => GenerateEditingElement(cell, dataItem);
	object IDataGridColumn.PrepareCellForEdit (FrameworkElement editingElement, RoutedEventArgs editingEventArgs) => PrepareCellForEdit(editingElement, editingEventArgs);

	public int ColumnIndex { get; private set; }
	public DataField DataField { get; private set; }

	public LinkColumn (GridClient grid, int index, DataField dataField = null) {
		GridClient = grid;
		ColumnIndex = index;
		DataField = dataField;
		// Links are never edited, so no editing element is produced.
		IsReadOnly = true;
	}

	protected override FrameworkElement GenerateElement (DataGridCell cell, object dataItem) {
		// The Binding must be a Binding with a Path, since the Run bindings extend that path: a
		// column path P yields P.Value for the text and P.Value.Foreground for the colour.
		Binding binding = (Binding) Binding;

		var textBlock = new TextBlock {
						  VerticalAlignment = VerticalAlignment.Center
		   }
		  .SetMargin(left: 2, right: 2)
		   .AddChildren(new Hyperlink {
								  Focusable = false,
								  FontFamily = GridClient.CellFontFamily,
			   }  // We'd like to be able to use Hyperlink RequestNavigate, but this doesn't support aggregate DataContext values.
				  .AddChildren(new Run().Set(it => {
							 it.SetBinding(Run.TextProperty, new Binding(binding.Path.Path + ".Value") { Mode = BindingMode.OneWay });
							 it.SetBinding(TextElement.ForegroundProperty, new Binding(binding.Path.Path + ".Value.Foreground") { Mode = BindingMode.OneWay });
						 }))
					  .Set(it => it.Click += (sender, args) => OpenLink()))
		   ;

		return new LinkWrapper(GridClient, textBlock, this);
	}

	protected override FrameworkElement GenerateEditingElement (DataGridCell cell, object dataItem) {
		return null;
	}

	void IDataGridColumn.OnKeyDown (KeyEventArgs e) {
		// Space with no modifiers opens the link and is marked handled, so the key routes no
		// further.
		if (e.Key == Key.Space && KeyboardManager.Modifiers == ModifierKeys.None) {
			e.Handled = true;
			OpenLink();
		}
	}

	public async void OpenLink() {
		// Acts on the grid's current row, not on the element that raised the event; with no
		// current virtual row nothing happens.
		if (GridClient.Grid.CurrentItem is not VirtualRowBase vr) return;

		// In a detail row each row is a field, so the row index names the field; otherwise the
		// column index does.
		var fieldIndex = vr is VirtualDetailRow ? vr.RowIndex : ColumnIndex;
		var itemIndex = vr.ItemIndex;

		using (GridClient.NotifyProcessing("Fetching...")) {
			string result;

			try {
				result = await GridClient.GridServer.Eval(r => r.HandleLinkClick(fieldIndex, itemIndex));
			}
			catch (ExecutionModel.NoDomainException) {
				MBox.ShowError("Cannot open link: the script process has ended.");
				return;
			}

			// Only a LocalRemoteValue is updated: a copy replaces it with IsVisited set and the
			// server's text, keeping the old text when the server returns null.
			if (vr.GetValueDecorator(ColumnIndex).Value is LocalRemoteValue lr)
				vr.SetCachedValue(ColumnIndex, new LocalRemoteValue((RemoteValue)lr) { Text = result ?? lr.Text, IsVisited = true });
		}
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
