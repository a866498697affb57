using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace LINQPad.UI;

/// <summary>
/// A ListView whose SortableGridViewColumns sort the rows: a click on such a column's header sorts by its
/// SortPropertyName, a second click on the same header reverses the order.
/// </summary>
class WpfListViewEx : ListView
{
	SortableGridViewColumn _sortColumn;
	ListSortDirection _sortDirection;

	public WpfListViewEx ()
	{
		AddHandler (GridViewColumnHeader.ClickEvent, new RoutedEventHandler (OnHeaderClick));
	}

	void OnHeaderClick (object sender, RoutedEventArgs e)
	{
		if ((e.OriginalSource as GridViewColumnHeader)?.Column is not SortableGridViewColumn { SortPropertyName: { Length: > 0 } name } column) return;

		_sortDirection = column == _sortColumn && _sortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
		_sortColumn = column;

		var view = CollectionViewSource.GetDefaultView (ItemsSource) ?? Items;
		using (view.DeferRefresh ())
		{
			view.SortDescriptions.Clear ();
			view.SortDescriptions.Add (new SortDescription (name, _sortDirection));
		}
	}
}

/// <summary>A list-view column that shows (unless given its own binding or template) and sorts by the row's property SortPropertyName.</summary>
class SortableGridViewColumn : GridViewColumn
{
	public string SortPropertyName
	{
		get;
		set
		{
			field = value;
			if (CellTemplate == null && value != null) DisplayMemberBinding ??= new Binding (value);
		}
	}
}
