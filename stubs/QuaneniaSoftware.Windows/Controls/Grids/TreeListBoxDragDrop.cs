// Stands in for the suite's tree-list drag and drop (QuaneniaSoftware.Windows.Controls.Grids): which of the selected
// items a drag takes (TreeListBox.MultiDragKind), where over a row a drop lands (TreeItemDropArea: the top quarter of the
// row is Before, the bottom quarter After, the rest On), and the adapter's say over each: whether an item shows an
// expander (GetExpandability), and what a drag over a row allows and what its drop does (OnDragOver, OnDrop).
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace QuaneniaSoftware.Windows.Controls.Grids
{
	public enum TreeItemExpandability { Auto, Always, Never }

	public enum TreeItemDropArea { None, Before, On, After }

	/// <summary>Which selected items a drag takes: only the focused one, those that share its parent, or all.</summary>
	public enum TreeMultiDragKind { None, DiscontiguousSiblings, Discontiguous }

	partial class TreeListBoxItemAdapter
	{
		/// <summary>Whether the item shows an expander (Auto: when it has children to show).</summary>
		public virtual TreeItemExpandability GetExpandability (TreeListBox ownerControl, object item, int depth) => TreeItemExpandability.Auto;

		/// <summary>Sets the drag's effects; the drop area that the row shows (None: no drop here).</summary>
		public virtual TreeItemDropArea OnDragOver (DragEventArgs e, TreeListBox targetControl, object targetItem, TreeItemDropArea dropArea)
		{
			e.Effects = DragDropEffects.None;
			return TreeItemDropArea.None;
		}

		public virtual void OnDrop (DragEventArgs e, TreeListBox targetControl, object targetItem, TreeItemDropArea dropArea) { }
	}

	partial class TreeListBox
	{
		public TreeMultiDragKind MultiDragKind { get; set; }

		internal bool IsExpandable (object item) => _itemAdapter.GetExpandability (this, item, GetDepth (item)) switch
		{
			TreeItemExpandability.Always => true,
			TreeItemExpandability.Never => false,
			_ => HasVisibleChildren (item)
		};

		/// <summary>The selected items that a drag takes, in list order.</summary>
		object[] DraggedItems ()
		{
			var focused = base.SelectedItem;
			var selected = SelectedItems.Cast<object> ().OrderBy (IndexOfRow);
			return MultiDragKind switch
			{
				TreeMultiDragKind.None => focused == null ? [] : [focused],
				TreeMultiDragKind.DiscontiguousSiblings => selected.Where (i => ReferenceEquals (GetParent (i), GetParent (focused))).ToArray (),
				_ => selected.ToArray ()
			};
		}

		/// <summary>The row under the pointer and where on it the pointer is.</summary>
		(object Item, TreeItemDropArea Area) HitTestDrop (DragEventArgs e)
		{
			for (var d = e.OriginalSource as DependencyObject; d != null && d != this; d = d is Visual ? VisualTreeHelper.GetParent (d) : LogicalTreeHelper.GetParent (d))
				if (d is TreeListBoxItem row)
				{
					var item = ItemContainerGenerator.ItemFromContainer (row);
					if (item == DependencyProperty.UnsetValue) break;
					double y = e.GetPosition (row).Y, h = row.ActualHeight;
					return (item, y < h / 4 ? TreeItemDropArea.Before : y > h * 3 / 4 ? TreeItemDropArea.After : TreeItemDropArea.On);
				}
			return (null, TreeItemDropArea.None);
		}

		protected override void OnDragOver (DragEventArgs e)
		{
			base.OnDragOver (e);
			var (item, area) = HitTestDrop (e);
			_itemAdapter.OnDragOver (e, this, item, area);
			e.Handled = true;
		}

		protected override void OnDrop (DragEventArgs e)
		{
			base.OnDrop (e);
			var (item, area) = HitTestDrop (e);
			_itemAdapter.OnDrop (e, this, item, area);
			e.Handled = true;
		}
	}
}
