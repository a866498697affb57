// Stands in for the suite's QuaneniaSoftware.Windows.Controls.Grids.TreeListBoxItemAdapter: the object through which a
// TreeListBox reads the tree it shows (an item's children) and keeps each item's view state (expanded, selected).
// Derived adapters let the data items themselves hold that state; this base keeps it in the control. It also names an
// item within its parent (for full paths) and fills the data object when items are dragged.
using System.Collections;
using System.Collections.Generic;
using System.Windows;

namespace QuaneniaSoftware.Windows.Controls.Grids
{
	public partial class TreeListBoxItemAdapter
	{
		/// <summary>The item's children, or null when it has none.</summary>
		public virtual IEnumerable GetChildren (TreeListBox ownerControl, object item) => null;

		public virtual bool GetIsExpanded (TreeListBox ownerControl, object item) => ownerControl.ExpandedItems.Contains (item);

		public virtual void SetIsExpanded (TreeListBox ownerControl, object item, bool value)
		{
			if (value) ownerControl.ExpandedItems.Add (item);
			else ownerControl.ExpandedItems.Remove (item);
		}

		public virtual bool GetIsSelected (TreeListBox ownerControl, object item) => ownerControl.SelectedItems.Contains (item);

		/// <summary>Told when the control selects or deselects the item (the control keeps the selection itself).</summary>
		public virtual void SetIsSelected (TreeListBox ownerControl, object item, bool value) { }

		/// <summary>False keeps the user from selecting the item.</summary>
		public virtual bool GetIsSelectable (TreeListBox ownerControl, object item) => true;

		/// <summary>The item's name among its siblings, a part of its full path.</summary>
		public virtual string GetPath (TreeListBox ownerControl, object item) => item?.ToString ();

		/// <summary>Puts the dragged items into the data object; the effects allowed (None: no drag).</summary>
		public virtual DragDropEffects InitializeDataObject (TreeListBox sourceControl, IDataObject dataObject, IEnumerable<object> items) => DragDropEffects.None;
	}
}
