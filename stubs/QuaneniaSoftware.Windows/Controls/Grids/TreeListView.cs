// Stands in for the suite's QuaneniaSoftware.Windows.Controls.Grids.TreeListView: a TreeListBox with columns (one of
// them, the first unless set otherwise, holds the tree's expanders and indent) and optional column headers. Here the columns go into a WPF
// GridView; star widths share out the room that the other columns leave, anew when the control is resized.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace QuaneniaSoftware.Windows.Controls.Grids
{
	public class TreeListView : TreeListBox
	{
		readonly GridView _gridView = new GridView ();
		bool _areColumnHeadersVisible = true;
		int _expansionColumnIndex;

		public ObservableCollection<TreeListViewColumn> Columns { get; } = new ObservableCollection<TreeListViewColumn> ();

		public TreeListView ()
		{
			View = _gridView;
			Columns.CollectionChanged += OnColumnsChanged;
			SizeChanged += (sender, e) => UpdateStarWidths ();
		}

		public bool AreColumnHeadersVisible
		{
			get => _areColumnHeadersVisible;
			set
			{
				_areColumnHeadersVisible = value;
				_gridView.ColumnHeaderContainerStyle = value ? null : new Style (typeof (GridViewColumnHeader))
				{
					Setters = { new Setter (VisibilityProperty, Visibility.Collapsed) }
				};
			}
		}

		/// <summary>The column that holds the expanders and indent (-1: none).</summary>
		public int ExpansionColumnIndex
		{
			get => _expansionColumnIndex;
			set
			{
				_expansionColumnIndex = value;
				OnColumnsChanged (this, null);
			}
		}

		void OnColumnsChanged (object sender, NotifyCollectionChangedEventArgs e)
		{
			_gridView.Columns.Clear ();
			for (int i = 0; i < Columns.Count; i++)
			{
				Columns [i].IsTreeColumn = i == _expansionColumnIndex;
				_gridView.Columns.Add (Columns [i]);
			}
			UpdateStarWidths ();
		}

		void UpdateStarWidths ()
		{
			var stars = Columns.Where (c => c.Width.IsStar).ToArray ();
			if (stars.Length == 0 || ActualWidth <= 0) return;

			// Leaves room for the vertical scroll bar.
			double fixedWidth = Columns.Where (c => !c.Width.IsStar).Sum (c => c.ActualWidth);
			double room = System.Math.Max (0, ActualWidth - fixedWidth - SystemParameters.VerticalScrollBarWidth - 4);
			double total = stars.Sum (c => c.Width.Value);
			foreach (var column in stars)
				column.PixelWidth = total > 0 ? room * column.Width.Value / total : 0;
		}
	}
}
