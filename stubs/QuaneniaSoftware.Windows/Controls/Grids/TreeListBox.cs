// Stands in for the suite's QuaneniaSoftware.Windows.Controls.Grids.TreeListBox: a list box that shows a tree (from
// RootItem, read through its ItemAdapter) as a flat list of the visible items, each indented by its depth, with
// expand/collapse, an optional data filter and a selection that can reach any item of the tree (its ancestors are
// expanded to show it). Items are found by full path (the adapter's path of each item from the root down, joined by
// backslashes) and walked with a navigator over their ancestors; with CanDragItems, dragging the selection starts a
// drag of the data object that the adapter fills. Here a WPF ListView (so that TreeListView can give it columns) whose
// rows are TreeListBoxItems.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuaneniaSoftware.Windows.Data.Filtering;

namespace QuaneniaSoftware.Windows.Controls.Grids
{
	/// <summary>Walks from an item up through its ancestors.</summary>
	public interface ITreeListBoxItemNavigator
	{
		object CurrentItem { get; }
		/// <summary>Moves to the parent; false at the root.</summary>
		bool GoToParent ();
		/// <summary>Moves to the nearest ancestor (or self) shared with the item; false when the item is not in the tree.</summary>
		bool GoToCommonAncestor (object item);
	}

	public partial class TreeListBox : ListView
	{
		ObservableCollection<object> _rows = new ObservableCollection<object> ();
		// Depth and parent of each visible item (a tree of objects: compared by reference).
		readonly Dictionary<object, int> _depths = new Dictionary<object, int> (ReferenceEqualityComparer.Instance);
		readonly Dictionary<object, object> _parents = new Dictionary<object, object> (ReferenceEqualityComparer.Instance);

		object _rootItem;
		bool _isRootItemVisible;
		TreeListBoxItemAdapter _itemAdapter = new TreeListBoxItemAdapter ();
		DataFilterBase _dataFilter;
		bool _isFilterActive;
		double _indentIncrement = 16;
		int _rebuilding;
		Point? _dragStart;

		/// <summary>The expansion state kept by the base adapter.</summary>
		internal HashSet<object> ExpandedItems { get; } = new HashSet<object> (ReferenceEqualityComparer.Instance);

		public TreeListBox ()
		{
			ItemsSource = _rows;
			SelectionMode = SelectionMode.Single;
		}

		public object RootItem
		{
			get => _rootItem;
			set { _rootItem = value; Rebuild (); }
		}

		/// <summary>When false, the root's children are the top level (and the root counts as expanded).</summary>
		public bool IsRootItemVisible
		{
			get => _isRootItemVisible;
			set { _isRootItemVisible = value; Rebuild (); }
		}

		public TreeListBoxItemAdapter ItemAdapter
		{
			get => _itemAdapter;
			set { _itemAdapter = value ?? new TreeListBoxItemAdapter (); Rebuild (); }
		}

		/// <summary>Asked for every item while IsFilterActive; an excluded item is hidden with its descendants.</summary>
		public DataFilterBase DataFilter
		{
			get => _dataFilter;
			set
			{
				if (_dataFilter != null) _dataFilter.FilterChanged -= OnFilterChanged;
				_dataFilter = value;
				if (_dataFilter != null) _dataFilter.FilterChanged += OnFilterChanged;
				if (_isFilterActive) Rebuild ();
			}
		}

		public bool IsFilterActive
		{
			get => _isFilterActive;
			set { _isFilterActive = value; Rebuild (); }
		}

		/// <summary>Indent per tree level, in device-independent pixels.</summary>
		public double IndentIncrement
		{
			get => _indentIncrement;
			set { _indentIncrement = value; Rebuild (); }
		}

		/// <summary>Selects any item of the tree, first expanding its ancestors so that it is shown.</summary>
		public new object SelectedItem
		{
			get => base.SelectedItem;
			set
			{
				if (value != null) EnsureVisible (value);
				base.SelectedItem = value;
				if (value != null && _depths.ContainsKey (value)) ScrollIntoView (value);
			}
		}

		void OnFilterChanged (object sender, EventArgs e)
		{
			if (_isFilterActive) Rebuild ();
		}

		bool IsIncluded (object item)
			=> !_isFilterActive || _dataFilter == null || _dataFilter.Filter (item, this) == DataFilterResult.Included;

		IEnumerable<object> GetChildren (object item)
			=> (_itemAdapter.GetChildren (this, item) ?? Array.Empty<object> ()).Cast<object> ().Where (c => c != null);

		internal bool HasVisibleChildren (object item) => GetChildren (item).Any (IsIncluded);

		internal int GetDepth (object item) => _depths.TryGetValue (item, out var depth) ? depth : 0;

		internal bool GetIsExpanded (object item) => _itemAdapter.GetIsExpanded (this, item);

		internal bool GetIsSelectable (object item) => _itemAdapter.GetIsSelectable (this, item);

		/// <summary>Builds the list of visible items afresh (also re-creates the rows, so their bindings read anew).</summary>
		public void RefreshAll () => Rebuild ();

		void Rebuild ()
		{
			var previous = base.SelectedItem;
			var selected = previous;
			var rows = new List<object> ();
			_depths.Clear ();
			_parents.Clear ();

			if (_rootItem != null)
				if (_isRootItemVisible)
					AddVisible (_rootItem, null, 0, rows);
				else
					foreach (var child in GetChildren (_rootItem))
						AddVisible (child, _rootItem, 0, rows);

			_rebuilding++;
			try
			{
				ItemsSource = _rows = new ObservableCollection<object> (rows);
				selected ??= rows.FirstOrDefault (r => _itemAdapter.GetIsSelected (this, r));
				if (selected != null && _depths.ContainsKey (selected))
					base.SelectedItem = selected;
			}
			finally { _rebuilding--; }

			var now = base.SelectedItem;
			if (!ReferenceEquals (now, previous))
				base.OnSelectionChanged (new SelectionChangedEventArgs (SelectionChangedEvent,
					previous == null ? Array.Empty<object> () : new[] { previous }, now == null ? Array.Empty<object> () : new[] { now }));
		}

		void AddVisible (object item, object parent, int depth, List<object> rows)
		{
			if (!IsIncluded (item)) return;

			rows.Add (item);
			_depths [item] = depth;
			_parents [item] = parent;

			if (_itemAdapter.GetIsExpanded (this, item))
				foreach (var child in GetChildren (item))
					AddVisible (child, item, depth + 1, rows);
		}

		/// <summary>The item's parent in the tree (null for the root or an item that is not in the tree).</summary>
		object GetParent (object item)
		{
			if (_parents.TryGetValue (item, out var parent)) return parent;
			var path = FindPath (item);
			return path != null && path.Count > 1 ? path [path.Count - 2] : null;
		}

		/// <summary>The items from the root down to the item, or null when the item is not in the tree.</summary>
		List<object> FindPath (object item)
		{
			if (_rootItem == null) return null;
			var path = new List<object> ();
			return Search (_rootItem) ? path : null;

			bool Search (object current)
			{
				path.Add (current);
				if (ReferenceEquals (current, item)) return true;
				foreach (var child in GetChildren (current))
					if (Search (child)) return true;
				path.RemoveAt (path.Count - 1);
				return false;
			}
		}

		void EnsureVisible (object item)
		{
			if (_depths.ContainsKey (item)) return;
			var path = FindPath (item);
			if (path == null) return;

			// Nothing to show anew when the ancestors were already expanded (the item is then filtered out).
			bool changed = false;
			foreach (var ancestor in path.Take (path.Count - 1))
				if (!_itemAdapter.GetIsExpanded (this, ancestor))
				{
					_itemAdapter.SetIsExpanded (this, ancestor, true);
					changed = true;
				}

			if (changed) Rebuild ();
		}

		/// <summary>The adapter's paths of the item and its ancestors below the root, joined by backslashes; null when
		/// the item is not in the tree.</summary>
		public string GetFullPath (object item)
		{
			var path = FindPath (item);
			return path == null ? null : string.Join ("\\", path.Skip (1).Select (i => _itemAdapter.GetPath (this, i)));
		}

		/// <summary>The item that GetFullPath gives the path of, or null.</summary>
		public object GetItemByFullPath (string fullPath)
		{
			if (_rootItem == null || fullPath == null) return null;
			var item = _rootItem;
			foreach (var part in fullPath.Split ('\\'))
				if ((item = GetChildren (item).FirstOrDefault (c => _itemAdapter.GetPath (this, c) == part)) == null) return null;
			return item;
		}

		/// <summary>A navigator at the item (through its ancestors up to the root); null when the item is not in the tree.</summary>
		public ITreeListBoxItemNavigator GetItemNavigator (object item) => FindPath (item) is { } path ? new ItemNavigator (this, path) : null;

		/// <summary>Selects the item (showing it) and gives its row the keyboard focus.</summary>
		public void FocusItem (object item)
		{
			SelectedItem = item;
			UpdateLayout ();
			(ItemContainerGenerator.ContainerFromItem (item) as UIElement)?.Focus ();
		}

		sealed class ItemNavigator (TreeListBox owner, List<object> path) : ITreeListBoxItemNavigator
		{
			public object CurrentItem => path[^1];

			public bool GoToParent ()
			{
				if (path.Count < 2) return false;
				path.RemoveAt (path.Count - 1);
				return true;
			}

			public bool GoToCommonAncestor (object item)
			{
				var other = owner.FindPath (item);
				if (other == null) return false;
				int common = 0;
				while (common < path.Count && common < other.Count && ReferenceEquals (path[common], other[common])) common++;
				if (common == 0) return false;
				path.RemoveRange (common, path.Count - common);
				return true;
			}
		}

		/// <summary>Whether the selected items can be dragged (the adapter fills the data object).</summary>
		public bool CanDragItems { get; set; }

		protected override void OnPreviewMouseLeftButtonDown (MouseButtonEventArgs e)
		{
			_dragStart = CanDragItems ? e.GetPosition (this) : null;
			base.OnPreviewMouseLeftButtonDown (e);
		}

		protected override void OnPreviewMouseMove (MouseEventArgs e)
		{
			base.OnPreviewMouseMove (e);
			if (_dragStart is not { } start || e.LeftButton != MouseButtonState.Pressed || SelectedItems.Count == 0) return;
			var moved = e.GetPosition (this) - start;
			if (Math.Abs (moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs (moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
			_dragStart = null;
			var data = new DataObject ();
			var effects = _itemAdapter.InitializeDataObject (this, data, DraggedItems ());
			if (effects != DragDropEffects.None)
				DragDrop.DoDragDrop (this, data, effects);
		}

		/// <summary>Expands the item (and shows its ancestors).</summary>
		public void ExpandNode (object item)
		{
			if (item == null) return;
			EnsureVisible (item);
			SetExpanded (item, true);
		}

		/// <summary>Expands or collapses one item, inserting or removing the rows beneath it.</summary>
		internal void SetExpanded (object item, bool value)
		{
			if (_itemAdapter.GetIsExpanded (this, item) == value) return;
			_itemAdapter.SetIsExpanded (this, item, value);

			int index = _depths.ContainsKey (item) ? IndexOfRow (item) : -1;
			if (index < 0) return;

			int depth = _depths [item];
			if (value)
			{
				var rows = new List<object> ();
				foreach (var child in GetChildren (item))
					AddVisible (child, item, depth + 1, rows);
				for (int i = 0; i < rows.Count; i++)
					_rows.Insert (index + 1 + i, rows [i]);
			}
			else
			{
				bool selectionHidden = false;
				while (index + 1 < _rows.Count && _depths [_rows [index + 1]] > depth)
				{
					var row = _rows [index + 1];
					selectionHidden |= ReferenceEquals (row, base.SelectedItem);
					_depths.Remove (row);
					_rows.RemoveAt (index + 1);
				}
				if (selectionHidden) base.SelectedItem = item;
			}

			if (ItemContainerGenerator.ContainerFromItem (item) is TreeListBoxItem container)
				container.Sync (this, item);
		}

		int IndexOfRow (object item)
		{
			for (int i = 0; i < _rows.Count; i++)
				if (ReferenceEquals (_rows [i], item)) return i;
			return -1;
		}

		public void ExpandAll () => ExpandAll (_rootItem);

		/// <summary>Expands the item and everything beneath it.</summary>
		public void ExpandAll (object item) => SetSubtreeExpanded (item, true);

		public void CollapseAll () => CollapseAll (_rootItem);

		/// <summary>Collapses the item and everything beneath it.</summary>
		public void CollapseAll (object item) => SetSubtreeExpanded (item, false);

		void SetSubtreeExpanded (object item, bool value)
		{
			if (item == null) return;
			Walk (item);
			Rebuild ();

			void Walk (object current)
			{
				_itemAdapter.SetIsExpanded (this, current, value);
				foreach (var child in GetChildren (current))
					Walk (child);
			}
		}

		/// <summary>Selects and focuses the parent of the selected item.</summary>
		public void FocusParentNode ()
		{
			var item = base.SelectedItem;
			if (item == null) return;
			var parent = GetParent (item);
			if (parent == null || ReferenceEquals (parent, _rootItem) && !_isRootItemVisible) return;

			SelectedItem = parent;
			(ItemContainerGenerator.ContainerFromItem (parent) as UIElement)?.Focus ();
		}

		protected override void OnSelectionChanged (SelectionChangedEventArgs e)
		{
			foreach (var item in e.RemovedItems) _itemAdapter.SetIsSelected (this, item, false);
			foreach (var item in e.AddedItems) _itemAdapter.SetIsSelected (this, item, true);

			// While the rows are rebuilt the selection is taken away and put back: Rebuild reports the net change.
			if (_rebuilding == 0)
				base.OnSelectionChanged (e);
		}

		protected override DependencyObject GetContainerForItemOverride () => new TreeListBoxItem ();

		protected override bool IsItemItsOwnContainerOverride (object item) => item is TreeListBoxItem;

		protected override void PrepareContainerForItemOverride (DependencyObject element, object item)
		{
			base.PrepareContainerForItemOverride (element, item);
			if (element is TreeListBoxItem row)
				row.Sync (this, item);
		}

		/// <summary>Right expands the selected item (or goes to its first child), Left collapses it (or goes to its parent).</summary>
		protected override void OnKeyDown (KeyEventArgs e)
		{
			var item = base.SelectedItem;
			if (item != null && (e.Key == Key.Right || e.Key == Key.Left))
			{
				bool expanded = _itemAdapter.GetIsExpanded (this, item) && HasVisibleChildren (item);
				if (e.Key == Key.Right)
				{
					if (!expanded) SetExpanded (item, true);
					else SelectedItem = GetChildren (item).FirstOrDefault (IsIncluded);
				}
				else if (expanded) SetExpanded (item, false);
				else FocusParentNode ();

				(ItemContainerGenerator.ContainerFromItem (base.SelectedItem) as UIElement)?.Focus ();
				e.Handled = true;
				return;
			}
			base.OnKeyDown (e);
		}
	}
}
