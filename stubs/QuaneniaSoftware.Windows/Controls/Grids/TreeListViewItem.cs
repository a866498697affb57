// Stands in for the suite's QuaneniaSoftware.Windows.Controls.Grids.TreeListViewItem, the item container of its
// tree-list view. Here a WPF TreeViewItem (017 only restyles it).
using System.Windows.Controls;

namespace QuaneniaSoftware.Windows.Controls.Grids
{
	public class TreeListViewItem : TreeViewItem
	{
	}
}
