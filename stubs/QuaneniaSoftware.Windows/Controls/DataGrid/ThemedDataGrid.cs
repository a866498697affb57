// Stands in for the suite's QuaneniaSoftware.Windows.Controls.DataGrid.ThemedDataGrid (APS.DataGrid.Wpf): a WPF DataGrid
// whose cells can be of the host's own class (CellFactory; the rows here use a template whose cells presenter asks for
// them), whose check-box columns take the theme's check box (ApplyThemedStyle), and the resource key of its column
// header style (DataGridResourceKeys). Only the members that 010's results grid calls.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

namespace QuaneniaSoftware.Windows.Controls.DataGrid
{
	public class ThemedDataGrid : System.Windows.Controls.DataGrid
	{
		// The row template of WPF's own theme, with the cells presenter below in place of DataGridCellsPresenter.
		const string RowTemplate = @"
<ControlTemplate TargetType='DataGridRow' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
	xmlns:q='clr-namespace:QuaneniaSoftware.Windows.Controls.DataGrid;assembly=QuaneniaSoftware.Windows'>
	<Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' SnapsToDevicePixels='True'>
		<SelectiveScrollingGrid>
			<SelectiveScrollingGrid.ColumnDefinitions><ColumnDefinition Width='Auto'/><ColumnDefinition Width='*'/></SelectiveScrollingGrid.ColumnDefinitions>
			<SelectiveScrollingGrid.RowDefinitions><RowDefinition Height='*'/><RowDefinition Height='Auto'/></SelectiveScrollingGrid.RowDefinitions>
			<q:ThemedDataGridCellsPresenter Grid.Column='1' ItemsPanel='{TemplateBinding ItemsPanel}' SnapsToDevicePixels='{TemplateBinding SnapsToDevicePixels}'/>
			<DataGridDetailsPresenter Grid.Column='1' Grid.Row='1' Visibility='{TemplateBinding DetailsVisibility}'
				SelectiveScrollingGrid.SelectiveScrollingOrientation='{Binding AreRowDetailsFrozen, ConverterParameter={x:Static SelectiveScrollingOrientation.Vertical}, Converter={x:Static DataGrid.RowDetailsScrollingConverter}, RelativeSource={RelativeSource AncestorType=DataGrid}}'/>
			<DataGridRowHeader Grid.RowSpan='2' SelectiveScrollingGrid.SelectiveScrollingOrientation='Vertical'
				Visibility='{Binding HeadersVisibility, ConverterParameter={x:Static DataGridHeadersVisibility.Row}, Converter={x:Static DataGrid.HeadersVisibilityConverter}, RelativeSource={RelativeSource AncestorType=DataGrid}}'/>
		</SelectiveScrollingGrid>
	</Border>
</ControlTemplate>";

		static ControlTemplate _rowTemplate;

		public ThemedDataGrid ()
		{
			var rowStyle = new Style (typeof (DataGridRow), TryFindResource (typeof (DataGridRow)) as Style);
			rowStyle.Setters.Add (new Setter (TemplateProperty, _rowTemplate ??= (ControlTemplate)XamlReader.Parse (RowTemplate)));
			Resources[typeof (DataGridRow)] = rowStyle;
		}

		/// <summary>Makes the grid's cells (null: WPF's DataGridCell).</summary>
		public Func<DataGridCell> CellFactory { get; set; }

		/// <summary>Shows the column's check boxes in the theme's check-box style, aligned as given (and, outside editing, not clickable).</summary>
		public void ApplyThemedStyle (DataGridCheckBoxColumn column, HorizontalAlignment alignment)
		{
			Style CheckBoxStyle (bool editing)
			{
				var style = new Style (typeof (CheckBox), TryFindResource (typeof (CheckBox)) as Style);
				style.Setters.Add (new Setter (HorizontalAlignmentProperty, alignment));
				style.Setters.Add (new Setter (VerticalAlignmentProperty, VerticalAlignment.Center));
				if (!editing) style.Setters.Add (new Setter (IsHitTestVisibleProperty, false));
				return style;
			}
			column.ElementStyle = CheckBoxStyle (false);
			column.EditingElementStyle = CheckBoxStyle (true);
		}
	}

	/// <summary>The cells presenter of a ThemedDataGrid's rows: its cells come from the grid's CellFactory.</summary>
	public class ThemedDataGridCellsPresenter : DataGridCellsPresenter
	{
		protected override DependencyObject GetContainerForItemOverride ()
			=> (ItemsControl.ItemsControlFromItemContainer (TemplatedParent) as ThemedDataGrid)?.CellFactory?.Invoke () ?? base.GetContainerForItemOverride ();
	}

	public static class DataGridResourceKeys
	{
		/// <summary>The theme's style of a column header.</summary>
		public static readonly ComponentResourceKey DataGridColumnHeaderStyleKey = new (typeof (DataGridResourceKeys), nameof (DataGridColumnHeaderStyleKey));
	}
}
