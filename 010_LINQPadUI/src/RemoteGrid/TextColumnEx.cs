/*
 * Defines a grid text column that shows cells as TextBlocks wrapped in a TextWrapper and edits
 * them with a QuaneniaCellEditor. IDataGridColumn lets callers reach the element-generation and
 * edit-preparation overrides, which are protected in the base column, through explicit forwarding
 * implementations. Display cells get a foreground from a converter over the cell's decorated
 * value, and numeric columns are right-aligned outside write mode. Typing printable characters on
 * a non-detail grid runs a type-ahead search on the grid server and moves the current cell to the
 * matching row.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using LINQPad.UI;
using LINQPad.RemoteGrid;
using LINQPad.UI.RemoteGrid;

using InputGestureCollection = System.Windows.Input.InputGestureCollection;


namespace LINQPad.UI.RemoteGrid
{
	// Unfortunately, we can't subclass DataGridColumn because it uses some non virtual internals
	interface IDataGridColumn
	{
		FrameworkElement GenerateElement (DataGridCell cell, object dataItem);
		FrameworkElement GenerateEditingElement (DataGridCell cell, object dataItem);
		object PrepareCellForEdit (FrameworkElement editingElement, RoutedEventArgs editingEventArgs);

		/// <summary>
		/// Default no-op handlers let an implementer override only the input events it needs.
		/// </summary>
		virtual void OnKeyDown (KeyEventArgs e)
		{
		}

		virtual void OnTextInput (TextCompositionEventArgs e)
		{
		}

		BindingBase Binding { get; set; }
		int ColumnIndex { get; }
		DataField DataField {get;}
		object Header { get; set; }
		Style HeaderStyle { get; set; }
		DataTemplate HeaderTemplate { get; set; }
	}

	/// <summary>
	/// Display cells are TextBlocks inside a TextWrapper, and editing cells are QuaneniaCellEditor
	/// instances.
	/// </summary>
	class TextColumnEx : DataGridTextColumn, IDataGridColumn
	{
		public readonly GridClient GridClient;
		public int ColumnIndex { get; private set; }

		public DataField DataField { get; private set; }

		private readonly bool _isNumeric;
 
		public TextColumnEx (GridClient gridClient, int columnIndex, DataField dataField = null)
		{
			this.GridClient = gridClient;
			this.ColumnIndex = columnIndex;
			this.DataField = dataField;
			
			this.FontFamily = GridClient.CellFontFamily;
			
			// Without a data field, the column stays editable.
			IsReadOnly = dataField != null && dataField.IsReadOnly;

			_isNumeric = dataField != null && TypeUtil.IsNumeric(dataField.ValueType);
		}

		/// <summary>
		/// These forward to the protected overrides below, so code holding the interface can call
		/// them.
		/// </summary>
		FrameworkElement IDataGridColumn.GenerateElement (DataGridCell cell, object dataItem) => GenerateElement (cell, dataItem);

		FrameworkElement IDataGridColumn.GenerateEditingElement (DataGridCell cell, object dataItem) => GenerateEditingElement (cell, dataItem);

		object IDataGridColumn.PrepareCellForEdit (FrameworkElement editingElement, RoutedEventArgs editingEventArgs) => PrepareCellForEdit (editingElement, editingEventArgs);

		protected override FrameworkElement GenerateElement (DataGridCell cell, object dataItem)
		{
			return (ColumnHelper.GenerateElementSafe(()=>
			{
				var element = (TextBlock) base.GenerateElement (cell, dataItem);

				// If we're reusing a cell, we want our existing text wrapper.

				if (element.Parent != null)
				{
					if (element.Parent is TextWrapper existingWrapper)
						return existingWrapper;
					
					element.SetParent(null);
				}

				element.VerticalAlignment = VerticalAlignment.Top;

				var binding = (Binding) Binding;

				// The foreground binds to the same path as the text, so each cell's colour follows
				// its own value.
				element.SetBinding (TextBlock.ForegroundProperty, new Binding(binding.Path.Path)
				{
					Converter = ForegroundConverter,
				});


				// The nullable-collapsed serializable type decides alignment, so a nullable number
				// is right-aligned as well.
				if (!GridClient.WriteModeActive && DataField != null &&
					TypeUtil.CollapseNullable(DataField.SerializableValueType) is Type valueType && TypeUtil.IsNumeric(valueType))
					element.HorizontalAlignment = HorizontalAlignment.Right;

				return new TextWrapper (GridClient, this, element, ColumnIndex > 20, _isNumeric);
			}));
		}

		protected override FrameworkElement GenerateEditingElement (DataGridCell cell, object dataItem)
		{
			return (ColumnHelper.GenerateElementSafe(() =>
			{
				var row = dataItem as VirtualRowBase;
				// Items that are not VirtualRowBase get no editor.
				return row == null 
					? null
					: new QuaneniaCellEditor (this, cell, row);
			}));
		}

		protected override object PrepareCellForEdit (FrameworkElement editingElement, RoutedEventArgs editingEventArgs)
		{
			editingElement.Focus();
			return base.PrepareCellForEdit(editingElement, editingEventArgs);
		}
		
		/// <summary>
		/// The type-ahead buffer restarts once more than one second passes between keys: "a" then
		/// "b" within a second searches "ab", while a later "c" searches "c".
		/// </summary>
		string _searchString = "";
		DateTime _searchKeyExpiry;

		async void IDataGridColumn.OnTextInput(TextCompositionEventArgs e)
		{
			// Only a single letter, digit or symbol typed with no modifier or with Shift counts,
			// and never in a detail grid.
			if (!GridClient.Metadata.IsDetail &&
				KeyboardManager.Modifiers is ModifierKeys.None or ModifierKeys.Shift &&
				e.Text.Length == 1 && (char.IsLetterOrDigit(e.Text[0]) || char.IsSymbol(e.Text[0])))
			{
				e.Handled = true;
				if (DateTime.UtcNow > _searchKeyExpiry) _searchString = "";
				_searchString += e.Text[0];
				_searchKeyExpiry = DateTime.UtcNow.AddSeconds(1);

				var matchingRow = await GridClient.GridServer.Eval (r => r.Search (ColumnIndex, _searchString));

				// The expiry is renewed after the await so that a slow search does not expire the
				// buffer.
				_searchKeyExpiry = DateTime.UtcNow.AddSeconds(1);

				// The returned index is checked against the grid's item count before it is used.
				if (matchingRow != null && matchingRow < GridClient.Grid.Items.Count)
				{
					var row = GridClient.Grid.Items[matchingRow.Value];
					// SuppressAutoEdit stays set while the current cell moves, scrolls to the top
					// and takes focus, and is cleared afterwards.
					GridClient.Grid.SuppressAutoEdit = true;
					GridClient.Grid.CurrentCell = new DataGridCellInfo (row, this);
					GridClient.Grid.ScrollRowToTopAsync (row);
					await GridClient.FocusBSync(false);
					var cell = GridClient.Grid.GetCurrentCellIfMaterialized();
					if (cell != null) cell.IsSelected = true;
					GridClient.Grid.SuppressAutoEdit = false;
				}
			}
		}
		
		public override object OnCopyingCellClipboardContent (object item)
		{
	        return base.OnCopyingCellClipboardContent(item);
        }

		/// <summary>
		/// A SolidColorBrush passes through unchanged; any other value must be a ValueDecorator,
		/// which is checked in this order: markup gives white or black by theme, null or DBNull
		/// gives the null brush, async gives orange, and anything else gives the window text brush.
		/// </summary>
		static readonly IValueConverter ForegroundConverter = new AnonymousValueConverter(delegate (object o, Type t)
				{
					var sb = o as SolidColorBrush;
					if (sb != null)
						return sb;
					
					var vd = (ValueDecorator) o;
                     	
					if (vd.Markup != null)
						return ThemerX.IsDark ? Brushes.White : Brushes.Black;
					if (vd.Value == null || vd.Value == DBNull.Value)
						return ThemerX.NullBrush;
					if (vd.IsAsync)
						return ThemerX.OrangeTextBrush;
					return ThemerX.WindowTextBrush;
				});

		/// <summary>
		/// The header members forward to the base column's properties.
		/// </summary>
		object IDataGridColumn.Header { get => Header; set => Header = value; }
		Style IDataGridColumn.HeaderStyle { get => HeaderStyle; set => HeaderStyle = value; }
		DataTemplate IDataGridColumn.HeaderTemplate { get => HeaderTemplate; set => HeaderTemplate = value; }
	}
}
