/*
 * Shows result rows in a read-only grid whose columns are built by reflection over the element
 * type, either when ItemsSource is assigned or through InitializeColumns before rows arrive via
 * AddItem. Collection-valued properties become cells holding a nested grid, a keyed grid with a
 * header, or a live presenter for observables. AddItem and a 10 ms DispatcherTimer share a
 * pending-scroll flag, so a burst of rows causes one scroll to the bottom. Any observable column
 * turns off virtualization and auto-scroll for the whole grid.
 */
using LINQPad;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace LINQPad.UI
{
	class ObservableDataGrid : DataGrid
	{
		public ObservableDataGrid()
		{
			AutoGenerateColumns = false;
			IsReadOnly = true;
			RowHeaderWidth = 0;
			VerticalAlignment = System.Windows.VerticalAlignment.Top;
			HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

			_timer.Tick += (a, b) => ScrollToEnd();
		}

		bool _pendingScroll;
		DateTime _lastAdd;

		void ScrollToEnd()
		{
			if (!_pendingScroll) return;
			
			// The flag is cleared before the mouse check, so a scroll skipped while the user
			// presses inside the grid is not retried until the next row arrives.
			_pendingScroll = false;
			_timer.Stop();
			
			if (_autoScrollResults)
			{
				var mousePos = System.Windows.Input.Mouse.GetPosition(this);

				// A held mouse button with the pointer inside the grid's bounds cancels the jump,
				// so a scrollbar drag or selection in progress is not pulled to the bottom.
				if (System.Windows.Forms.Control.MouseButtons != 0)
				{
					var isMouseOver = mousePos.X > 0 && mousePos.Y > 0 && mousePos.X < ActualWidth && mousePos.Y < ActualHeight;

					if (isMouseOver)
						return;
				}

				GetScrollViewer()?.ScrollToEnd();
			}
		}

		/// <summary>
		/// Walks the template's first child and then that child's first child, expecting a
		/// ScrollViewer; it returns null before the template is applied, and ScrollToEnd then does
		/// nothing.
		/// </summary>
		private ScrollViewer GetScrollViewer()
		{
			if (VisualTreeHelper.GetChildrenCount(this) == 0)
				return null;

			var border = VisualTreeHelper.GetChild(this, 0);

			if (border == null)
				return null;

			if (VisualTreeHelper.GetChildrenCount(border) == 0)
				return null;

			return VisualTreeHelper.GetChild(border, 0) as ScrollViewer;
		}

		public void InitializeColumns(Type elementType)
		{
			Columns.Clear();
			CreateColumns(elementType);
		}

		public int ChildObservableCount { get; private set; }

		bool _autoScrollResults = true;

		readonly System.Windows.Threading.DispatcherTimer _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(10) };

		public void AddItem(Object item)
		{
			Items.Add(item);

			_pendingScroll = true;

			// Example: a row 50 ms after the previous one scrolls at once, while rows 3 ms apart
			// only start the timer, which scrolls once about 10 ms later for the whole burst.
			if (DateTime.UtcNow - _lastAdd > TimeSpan.FromMilliseconds(10))
				ScrollToEnd();
			else if (!_timer.IsEnabled)
				_timer.Start();

			_lastAdd = DateTime.UtcNow;
		}

		protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
		{
			Columns.Clear();

			if (newValue == null)
				return;

			var enumType = Util.Try(() => newValue.GetType().GetInterface(typeof(System.Collections.Generic.IEnumerable<>).FullName), (Type) null, false);

			Type elementType;

			// Without an IEnumerable<T>, only the first item's runtime type is used; an empty
			// sequence or a null first item leaves object.
			if (enumType != null)
				elementType = enumType.GetGenericArguments()[0];
			else
			{
				elementType = typeof(object);
				foreach (var item in newValue)
				{
					if (item != null) elementType = item.GetType();
					break;
				}
			}

			CreateColumns(elementType);
		}

		private void CreateColumns(Type t)
		{
			// Collections and simple values get one column bound to "." (the item itself), headed
			// by the formatted type name; other types get one column per public instance property,
			// skipping indexers and special-name members.
			if (IsCollection(t) || TypeUtil.IsSimple(t, false, false))
			{
				var col = CreateColumn(t, ".", TypeUtil.FormatTypeName(t, false, false, null));
				if (col != null) Columns.Add(col);
			}
			else
			{
				foreach (var prop in t.GetProperties(BindingFlags.Instance | BindingFlags.Public))
					if (!prop.IsSpecialName && prop.GetIndexParameters().Length == 0)
					{
						var col = CreateColumn(prop.PropertyType, prop.Name, prop.Name);
						if (col != null) Columns.Add(col);
					}
			}
		}

		private bool IsCollection(Type t)
		{
			// Strings and IFormattable types stay text; the last test covers a type that is
			// IObservable<T> itself, which GetInterface does not report for the interface type.
			return t != typeof(string)
				&& !typeof(IFormattable).IsAssignableFrom(t)
				&& (typeof(IEnumerable).IsAssignableFrom(t)
					|| Util.Try(() => t.GetInterface(typeof(System.IObservable<>).FullName), (Type) null, false) != null
					|| (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(System.IObservable<>)));
		}

		DataGridColumn CreateColumn(Type propertyType, string bindingName, string header)
		{
			DataGridColumn col = null;
			// Nullable wrappers are collapsed only for the enum and bool tests, so bool? gets a
			// checkbox; the collection, Uri, UIElement and sort tests use the declared type.
			var itemType = TypeUtil.CollapseNullable(propertyType);

			// Inside a grid named "child", collection properties return null and CreateColumns
			// skips them. Otherwise an observable gets a live presenter, a collection with a Key
			// property, such as a grouping, gets a headed grid, and any other collection gets a
			// plain nested grid.
			if (IsCollection(propertyType))
			{
				// Prevent anything more that two levels (n^2 explosion)
				if (Name == "child") return null;

				if (Util.Try(() => propertyType.GetInterface(typeof(System.IObservable<>).FullName), (Type) null, false) != null
					|| (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(System.IObservable<>)))
				{
					col = CreateChildObservableColumn(bindingName);
					ChildObservableCount++;
					// Nothing turns these back on, even after InitializeColumns rebuilds the
					// columns.
					EnableRowVirtualization = EnableColumnVirtualization = false;
					_autoScrollResults = false;
				}
				else if (propertyType.GetProperty("Key") == null)
					col = CreateNestedColumn(bindingName);
				else
					col = CreateNestedKeyColumn(bindingName);
			}
			else if (itemType.IsEnum || propertyType == typeof(string))
				col = new DataGridTextColumn();
			else if (typeof(bool).IsAssignableFrom(itemType))
				col = new DataGridCheckBoxColumn();
			else if (typeof(Uri).IsAssignableFrom(propertyType))
				col = new DataGridHyperlinkColumn();
			else if (typeof(UIElement).IsAssignableFrom(propertyType))
				col = CreateContentPresenterColumn(bindingName);
			else
				col = new DataGridTextColumn();

			// Don't allow user sort unless type implements IComparable
			if (!typeof(IComparable).IsAssignableFrom(propertyType))
				col.CanUserSort = false;

			col.Header = header;
			col.IsReadOnly = true;

			if (col is DataGridBoundColumn boundCol)
				boundCol.Binding = new Binding(bindingName) { Mode = BindingMode.OneWay };

			return col;
		}

		private DataGridTemplateColumn CreateNestedColumn(String bindingName)
		{
			// The "child" name is what makes CreateColumn drop collection columns inside the
			// nested grid.
			var childElement = Factory.Create<ObservableDataGrid>(null)
				.AddBinding(ItemsControl.ItemsSourceProperty, new Binding(bindingName))
				.WithName("child")
				.WithMargin(new Thickness(2))
				.WithMaxHeight(170);

			var dataTemplate = new DataTemplate { VisualTree = childElement };

			return new DataGridTemplateColumn { CellTemplate = dataTemplate };
		}

		private DataGridTemplateColumn CreateNestedKeyColumn(String bindingName)
		{
			var childElement = Factory.Create<ObservableDataGridWithHeader>(null);
			childElement.SetBinding(ObservableDataGridWithHeader.ItemsSourceProperty, new Binding(bindingName));

			// Example: "Orders" becomes "Orders.Key", and the whole-item path "." becomes ".Key".
			if (bindingName.EndsWith(".") == false)
				bindingName += ".";
			bindingName += "Key";

			childElement.SetBinding(ObservableDataGridWithHeader.HeaderProperty, new Binding(bindingName));
			
			var dataTemplate = new DataTemplate { VisualTree = childElement };

			return new DataGridTemplateColumn { CellTemplate = dataTemplate };
		}

		private DataGridTemplateColumn CreateContentPresenterColumn(String bindingName)
		{
			var childElement = Factory.Create<ContentPresenter>(null);
			childElement.SetBinding(ContentPresenter.ContentProperty, new Binding(bindingName));

			var dataTemplate = new DataTemplate { VisualTree = childElement };

			return new DataGridTemplateColumn { CellTemplate = dataTemplate };
		}
		private DataGridTemplateColumn CreateChildObservableColumn(String bindingName)
		{
			var childElement = Factory.Create<ChildObservablePresenter>(null);
			childElement.SetBinding(ChildObservablePresenter.ContentProperty, new Binding(bindingName));

			var dataTemplate = new DataTemplate { VisualTree = childElement };

			return new DataGridTemplateColumn { CellTemplate = dataTemplate };
		}
	}

	/// <summary>
	/// Hosts a live presenter for an observable cell, rebuilt by LiveDumper each time Content
	/// changes to a non-null value; a null value, or no presenter, leaves the previous Child in
	/// place.
	/// </summary>
	class ChildObservablePresenter : Border
	{
		public static readonly DependencyProperty ContentProperty = DependencyProperty.Register("Content", typeof(Object), typeof(ChildObservablePresenter));

		public Object Content
		{
			get { return GetValue(ContentProperty); }
			set { SetValue(ContentProperty, value); }
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);

			if (e.Property == ContentProperty && e.NewValue != null)
			{
				var keyProp = e.NewValue.GetType().GetProperty("Key");

				String key = null;

				// The Key value's text becomes the presenter's key; an exception from the getter
				// is swallowed and the key stays null.
				if (keyProp != null)
				{
					try
					{
						var o = keyProp.GetValue(e.NewValue, null);
						if (o != null) key = o.ToString();
					}
					catch
					{
					}
				}

				var presenter = LiveDumper.GetObservablePresenterUntyped(e.NewValue, key, true, false, false);

				if (presenter == null)
					return;

				presenter.MaxHeight = 170;
				Child = presenter;
			}
		}
	}
}
