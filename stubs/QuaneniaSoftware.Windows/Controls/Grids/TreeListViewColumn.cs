// Stands in for the suite's QuaneniaSoftware.Windows.Controls.Grids.TreeListViewColumn, a column of a TreeListView:
// header, cell template or display binding, header padding and a GridLength width (pixels, Auto, or a star share of
// the room the other columns leave). Here a WPF GridViewColumn; the TreeListView turns the GridLength into the
// GridView's pixel width and makes its first column the tree column (expander and indent before the cell).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace QuaneniaSoftware.Windows.Controls.Grids
{
	public class TreeListViewColumn : GridViewColumn
	{
		GridLength _width = GridLength.Auto;
		Thickness _headerCellPadding;
		bool _isTreeColumn;
		DataTemplate _cellTemplate;
		BindingBase _displayMemberBinding;

		public new GridLength Width
		{
			get => _width;
			set { _width = value; if (!value.IsStar) base.Width = value.IsAuto ? double.NaN : value.Value; }
		}

		public Thickness HeaderCellPadding
		{
			get => _headerCellPadding;
			set
			{
				_headerCellPadding = value;
				HeaderContainerStyle = new Style (typeof (GridViewColumnHeader))
				{
					Setters =
					{
						new Setter (Control.PaddingProperty, value),
						new Setter (Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left)
					}
				};
			}
		}

		public new DataTemplate CellTemplate
		{
			get => _cellTemplate;
			set { _cellTemplate = value; Apply (); }
		}

		public new BindingBase DisplayMemberBinding
		{
			get => _displayMemberBinding;
			set { _displayMemberBinding = value; Apply (); }
		}

		/// <summary>Set by the TreeListView on its expansion column.</summary>
		internal bool IsTreeColumn
		{
			get => _isTreeColumn;
			set { _isTreeColumn = value; Apply (); }
		}

		/// <summary>The pixel width the GridView gives the column (set by the TreeListView for star columns).</summary>
		internal double PixelWidth
		{
			get => base.Width;
			set => base.Width = value;
		}

		void Apply ()
		{
			if (!_isTreeColumn)
			{
				base.CellTemplate = _cellTemplate;
				base.DisplayMemberBinding = _displayMemberBinding;
				return;
			}
			base.DisplayMemberBinding = null;
			base.CellTemplate = CreateTreeCellTemplate ();
		}

		/// <summary>The tree cell: the row's indent, an expander (hidden for items without children), then the cell itself.</summary>
		DataTemplate CreateTreeCellTemplate ()
		{
			var panel = new FrameworkElementFactory (typeof (DockPanel));
			panel.SetBinding (FrameworkElement.MarginProperty, RowBinding (TreeListBoxItem.IndentProperty));

			var expander = new FrameworkElementFactory (typeof (ToggleButton));
			expander.SetValue (FrameworkElement.StyleProperty, ExpanderStyle);
			expander.SetValue (DockPanel.DockProperty, Dock.Left);
			var isExpanded = RowBinding (TreeListBoxItem.IsExpandedProperty);
			isExpanded.Mode = BindingMode.TwoWay;
			expander.SetBinding (ToggleButton.IsCheckedProperty, isExpanded);
			var visible = RowBinding (TreeListBoxItem.IsExpandableProperty);
			visible.Converter = new BooleanToVisibilityConverter ();
			expander.SetBinding (UIElement.VisibilityProperty, visible);
			panel.AppendChild (expander);

			FrameworkElementFactory cell;
			if (_cellTemplate == null && _displayMemberBinding != null)
			{
				cell = new FrameworkElementFactory (typeof (TextBlock));
				cell.SetBinding (TextBlock.TextProperty, _displayMemberBinding);
			}
			else
			{
				cell = new FrameworkElementFactory (typeof (ContentPresenter));
				cell.SetBinding (ContentPresenter.ContentProperty, new Binding ());
				if (_cellTemplate != null) cell.SetValue (ContentPresenter.ContentTemplateProperty, _cellTemplate);
			}
			cell.SetValue (FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
			panel.AppendChild (cell);

			return new DataTemplate { VisualTree = panel };
		}

		static Binding RowBinding (DependencyProperty property) => new Binding
		{
			Path = new PropertyPath (property),
			RelativeSource = new RelativeSource (RelativeSourceMode.FindAncestor, typeof (TreeListBoxItem), 1)
		};

		/// <summary>Keeps the expander's place (so that leaves line up with their siblings) when it is not shown.</summary>
		sealed class BooleanToVisibilityConverter : IValueConverter
		{
			public object Convert (object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
				=> value is true ? Visibility.Visible : Visibility.Hidden;

			public object ConvertBack (object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
				=> value is Visibility.Visible;
		}

		static Style _expanderStyle;

		/// <summary>A small triangle that points right when collapsed and down when expanded.</summary>
		static Style ExpanderStyle => _expanderStyle ??= CreateExpanderStyle ();

		static Style CreateExpanderStyle ()
		{
			var border = new FrameworkElementFactory (typeof (Border));
			border.SetValue (Border.BackgroundProperty, Brushes.Transparent);
			border.SetValue (FrameworkElement.WidthProperty, 16.0);
			border.SetValue (FrameworkElement.HeightProperty, 16.0);

			var glyph = new FrameworkElementFactory (typeof (Path), "glyph");
			glyph.SetValue (Path.DataProperty, Geometry.Parse ("M5,4 L9,8 L5,12 Z"));
			glyph.SetValue (Shape.FillProperty, new TemplateBindingExtension (Control.ForegroundProperty));
			border.AppendChild (glyph);

			var template = new ControlTemplate (typeof (ToggleButton)) { VisualTree = border };
			var expanded = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
			expanded.Setters.Add (new Setter (Path.DataProperty, Geometry.Parse ("M4,6 L12,6 L8,10 Z"), "glyph"));
			template.Triggers.Add (expanded);

			var style = new Style (typeof (ToggleButton));
			style.Setters.Add (new Setter (Control.TemplateProperty, template));
			style.Setters.Add (new Setter (UIElement.FocusableProperty, false));
			style.Setters.Add (new Setter (FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
			return style;
		}
	}
}
