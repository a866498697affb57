// Stands in for the suite's QuaneniaSoftware.Windows.Controls.Grids.TreeListBoxItem, the row of a TreeListBox: it
// carries its item's depth (as an indent), whether the item has children and whether it is expanded. Changing
// IsExpanded (the expander of a TreeListView's first column binds to it, a double-click toggles it) expands or
// collapses the item in the owning list.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace QuaneniaSoftware.Windows.Controls.Grids
{
	public class TreeListBoxItem : ListViewItem
	{
		public static readonly DependencyProperty IndentProperty = DependencyProperty.Register (
			nameof (Indent), typeof (Thickness), typeof (TreeListBoxItem), new PropertyMetadata (default (Thickness)));

		public static readonly DependencyProperty IsExpandableProperty = DependencyProperty.Register (
			nameof (IsExpandable), typeof (bool), typeof (TreeListBoxItem), new PropertyMetadata (false));

		public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register (
			nameof (IsExpanded), typeof (bool), typeof (TreeListBoxItem), new PropertyMetadata (false, OnIsExpandedChanged));

		bool _syncing;

		/// <summary>The left margin that places the item at its depth.</summary>
		public Thickness Indent
		{
			get => (Thickness) GetValue (IndentProperty);
			set => SetValue (IndentProperty, value);
		}

		public bool IsExpandable
		{
			get => (bool) GetValue (IsExpandableProperty);
			set => SetValue (IsExpandableProperty, value);
		}

		public bool IsExpanded
		{
			get => (bool) GetValue (IsExpandedProperty);
			set => SetValue (IsExpandedProperty, value);
		}

		TreeListBox Owner => ItemsControl.ItemsControlFromItemContainer (this) as TreeListBox;

		/// <summary>Reads the item's state from the owner.</summary>
		internal void Sync (TreeListBox owner, object item)
		{
			_syncing = true;
			try
			{
				var indent = new Thickness (owner.GetDepth (item) * owner.IndentIncrement, 0, 0, 0);
				Indent = indent;
				IsExpandable = owner.IsExpandable (item);
				IsExpanded = owner.GetIsExpanded (item);
				Focusable = owner.GetIsSelectable (item);
				// Without columns, the row itself is indented (a TreeListView indents its first cell instead).
				if (owner.View == null)
					Padding = new Thickness (indent.Left + 2, 1, 2, 1);
			}
			finally { _syncing = false; }
		}

		static void OnIsExpandedChanged (DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var row = (TreeListBoxItem) d;
			if (row._syncing) return;
			var owner = row.Owner;
			var item = owner?.ItemContainerGenerator.ItemFromContainer (row);
			if (item != null && item != DependencyProperty.UnsetValue)
				owner.SetExpanded (item, (bool) e.NewValue);
		}

		protected override void OnMouseLeftButtonDown (MouseButtonEventArgs e)
		{
			// An item the adapter calls unselectable is not selected by a click.
			if (!Focusable) { e.Handled = true; return; }
			base.OnMouseLeftButtonDown (e);
		}

		protected override void OnMouseDoubleClick (MouseButtonEventArgs e)
		{
			base.OnMouseDoubleClick (e);
			if (IsExpandable && e.ChangedButton == MouseButton.Left)
			{
				IsExpanded = !IsExpanded;
				e.Handled = true;
			}
		}
	}
}
