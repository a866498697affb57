/*
 * A nested grid with a heading above it: the cell that ObservableDataGrid uses for a collection with a Key
 * (such as a grouping), showing the key over the group's rows.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace LINQPad.UI
{
	class ObservableDataGridWithHeader : StackPanel
	{
		public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register (
			"ItemsSource", typeof (IEnumerable), typeof (ObservableDataGridWithHeader),
			new PropertyMetadata (null, (d, e) => ((ObservableDataGridWithHeader) d)._grid.ItemsSource = (IEnumerable) e.NewValue));

		public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register (
			"Header", typeof (object), typeof (ObservableDataGridWithHeader),
			new PropertyMetadata (null, (d, e) => ((ObservableDataGridWithHeader) d)._header.Text = e.NewValue?.ToString ()));

		readonly TextBlock _header = new TextBlock { FontWeight = FontWeights.Bold, Margin = new Thickness (2) };
		// Named "child", like the plain nested grid, so that it shows no further nested collections.
		readonly ObservableDataGrid _grid = new ObservableDataGrid { Name = "child", Margin = new Thickness (2), MaxHeight = 170 };

		public ObservableDataGridWithHeader ()
		{
			Children.Add (_header);
			Children.Add (_grid);
		}

		public IEnumerable ItemsSource
		{
			get => (IEnumerable) GetValue (ItemsSourceProperty);
			set => SetValue (ItemsSourceProperty, value);
		}

		public object Header
		{
			get => GetValue (HeaderProperty);
			set => SetValue (HeaderProperty, value);
		}
	}
}
