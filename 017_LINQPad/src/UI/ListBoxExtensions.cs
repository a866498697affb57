/*
 * Extension helpers for list boxes and grid views: they build columns fluently, map logical items
 * to their generated containers, focus the selected item, run an action on click or double-click,
 * and reorder items by drag and drop. Drag-and-drop reordering is switched on and off through a
 * private attached property whose change callback adds or removes one shared set of static
 * handlers. Per-list drag state lives in a second attached property: it is set on mouse down, read
 * on mouse move to start the drag, and cleared once the drag ends or the button is released. The
 * drop handler reorders the underlying collection in place, through IList where possible and
 * reflection otherwise.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LINQPad.UI;

static class ListBoxExtensions
{
	public static T AddColumns<T>(this T gridView, params GridViewColumn[] columns) where T : GridView
	{
		// OfType drops null entries in the params array, so a null column is skipped rather than
		// added.
		foreach (var c in columns.OfType<GridViewColumn>())
			gridView.Columns.Add(c);

		return gridView;
	}

	public static GridViewColumn WithCellTemplate(this GridViewColumn column, DataTemplate template)
	{
		column.CellTemplate = template;
		return column;
	}

	public static ListBoxItem SelectedListBoxItem(this ListBox listBox) =>
		listBox.SelectedItem == null ? null : listBox.GetListBoxItem(listBox.SelectedItem);

	public static ListViewItem SelectedListViewItem(this ListView listView) =>
		listView.SelectedItem == null ? null : listView.GetListViewItem(listView.SelectedItem);

	/// <summary>
	/// ContainerFromItem returns null when no container has been generated for the item, for
	/// example when it is scrolled out of a virtualized panel, so callers must handle null.
	/// </summary>
	public static ListBoxItem GetListBoxItem(this ListBox listBox, object logicalItem) =>
		(ListBoxItem)listBox.ItemContainerGenerator.ContainerFromItem(logicalItem);

	public static ListViewItem GetListViewItem(this ListView listView, object logicalItem) =>
		(ListViewItem)listView.ItemContainerGenerator.ContainerFromItem(logicalItem);

	public static void FocusSelectedItem(this ListBox listBox, bool autoSelect = true)
	{
		// With autoSelect and no selection, the first item is focused; without autoSelect and no
		// selection, nothing happens.
		if (listBox.Items.Count == 0)
			return;

		var logicalItem = listBox.SelectedItem;
		if (logicalItem == null && autoSelect)
			logicalItem = listBox.Items.OfType<object>().FirstOrDefault();
		if (logicalItem == null)
			return;

		listBox.ScrollIntoView(logicalItem);
		var item = listBox.GetListBoxItem(logicalItem);

		// Right after ScrollIntoView the container may not exist yet; UpdateLayout forces a layout
		// pass so it can be fetched on the second try.
		if (item == null)
		{
			listBox.UpdateLayout();
			item = listBox.GetListBoxItem(logicalItem);
		}

		if (item != null)
			item.Focus();
	}

	public static void HandleClickSelection(this ListBox listBox, Action a, bool singleClick = false)
	{
		// The action runs on every double-click, whether or not singleClick is set.
		listBox.PreviewMouseDoubleClick += (_, _) => a();

		if (singleClick)
			listBox.PreviewMouseLeftButtonDown += async (_, _) =>
			{
				// The preview event fires before the ListBox updates its selection, so the short
				// delay lets the click's selection land first. The action then runs only if the
				// pointer is still inside the selected item's bounds, which excludes clicks on
				// empty space or scrollbars.
				await Task.Delay(50);
				if (listBox.SelectedListBoxItem() is { } item && new Rect(0, 0, item.ActualWidth, item.ActualHeight).Contains(Mouse.GetPosition(item)))
					a();
			};
	}

	public static ListBoxItem GetItemAtPoint(this ListBox listBox, Point point)
	{
		// Walks up from the hit element until a ListBoxItem is found; the walk ends at the first
		// ancestor that isn't a UIElement, returning null.
		for (var node = listBox.InputHitTest(point) as UIElement; node != null; node = VisualTreeHelper.GetParent(node) as UIElement)
			if (node is ListBoxItem item)
				return item;

		return null;
	}





	// drag drop reordering



	private static readonly DependencyProperty IsDragDropEnabledProperty =
				DependencyProperty.RegisterAttached(
						"IsDragDropEnabled",
						typeof(bool),
						typeof(ListBoxExtensions),
						new PropertyMetadata(false, OnIsDragDropEnabledChanged));

	/// <summary>
	/// Per-ListBox drag state, present only between a mouse down over an item and the end of that
	/// drag.
	/// </summary>
	private static readonly DependencyProperty DragDropDataProperty =
				DependencyProperty.RegisterAttached(
						"DragDropData",
						typeof(DragDropData),
						typeof(ListBoxExtensions));

	private class DragDropData
	{
		public Point StartPoint { get; set; }
		public ListBoxItem SourceItem { get; set; }
		public object SourceData { get; set; }
	}

	public static void EnableDragDropReordering(this ListBox listBox)
	{
		// Setting the same value twice does not raise the change callback, so repeated enables
		// never attach the handlers twice.
		SetIsDragDropEnabled(listBox, true);
	}

	public static void DisableDragDropReordering(this ListBox listBox)
	{
		SetIsDragDropEnabled(listBox, false);
	}

	private static void SetIsDragDropEnabled(DependencyObject obj, bool value)
	{
		obj.SetValue(IsDragDropEnabledProperty, value);
	}

	private static bool GetIsDragDropEnabled(DependencyObject obj)
	{
		return (bool)obj.GetValue(IsDragDropEnabledProperty);
	}

	private static void SetDragDropData(DependencyObject obj, DragDropData value)
	{
		obj.SetValue(DragDropDataProperty, value);
	}

	private static DragDropData GetDragDropData(DependencyObject obj)
	{
		return (DragDropData)obj.GetValue(DragDropDataProperty);
	}

	private static void OnIsDragDropEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is ListBox listBox)
		{
			if ((bool)e.NewValue)
			{
				AttachDragDropHandlers(listBox);
			}
			else
			{
				DetachDragDropHandlers(listBox);
			}
		}
	}

	private static void AttachDragDropHandlers(ListBox listBox)
	{
		listBox.AllowDrop = true;
		listBox.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
		listBox.PreviewMouseMove += OnPreviewMouseMove;
		listBox.DragOver += OnDragOver;
		listBox.Drop += OnDrop;
		listBox.PreviewMouseLeftButtonUp += OnPreviewMouseLeftButtonUp;
	}

	private static void DetachDragDropHandlers(ListBox listBox)
	{
		listBox.AllowDrop = false;
		listBox.PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
		listBox.PreviewMouseMove -= OnPreviewMouseMove;
		listBox.DragOver -= OnDragOver;
		listBox.Drop -= OnDrop;
		listBox.PreviewMouseLeftButtonUp -= OnPreviewMouseLeftButtonUp;
		// Clears any half-started drag so a later re-enable begins with no stale state.
		SetDragDropData(listBox, null);
	}

	private static void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		var listBox = sender as ListBox;
		if (listBox != null)
		{
			// A press outside any item leaves the drag state unset, so moving the mouse afterwards
			// starts no drag.
			var item = GetListBoxItemUnderMouse(listBox, e.GetPosition(listBox));
			if (item != null)
			{
				SetDragDropData(listBox, new DragDropData
				{
					StartPoint = e.GetPosition(listBox),
					SourceItem = item,
					SourceData = item.DataContext
				});
			}
		}
	}

	private static void OnPreviewMouseMove(object sender, MouseEventArgs e)
	{
		var listBox = sender as ListBox;
		if (listBox != null && e.LeftButton == MouseButtonState.Pressed)
		{
			var data = GetDragDropData(listBox);
			if (data != null)
			{
				var pos = e.GetPosition(listBox);
				var diff = data.StartPoint - pos;
				// The drag begins only once the pointer has moved past the system drag threshold
				// on either axis from the press point.
				if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
					Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
				{
					// DoDragDrop blocks until the drop completes or is cancelled, and OnDrop runs
					// within it; the state is cleared afterwards either way.
					DragDrop.DoDragDrop(listBox, data.SourceData, DragDropEffects.Move);
					SetDragDropData(listBox, null);
				}
			}
		}
	}

	private static void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
	{
		var listBox = sender as ListBox;
		if (listBox != null)
		{
			SetDragDropData(listBox, null);
		}
	}

	private static void OnDragOver(object sender, DragEventArgs e)
	{
		// Every position over the list accepts a move, so the cursor never shows a no-drop sign.
		e.Effects = DragDropEffects.Move;
		e.Handled = true;
	}

	private static void OnDrop(object sender, DragEventArgs e)
	{
		var listBox = sender as ListBox;
		if (listBox != null)
		{
			// The payload is read back through the first format reported by the data object.
			var droppedData = e.Data.GetData(e.Data.GetFormats()[0]);
			var targetItem = GetListBoxItemUnderMouse(listBox, e.GetPosition(listBox));

			if (droppedData != null && targetItem != null && droppedData != targetItem.DataContext)
			{
				// With no ItemsSource, the ListBox's own Items collection is reordered; with an
				// ItemsSource that isn't an IList, itemsList is null and the reflection path below
				// is tried.
				var itemsSource = listBox.ItemsSource;

				// Try standard IList first
				var itemsList = itemsSource as IList ??
								 (itemsSource != null ? null : listBox.Items);

				if (itemsList != null)
				{
					// Standard IList handling
					var sourceIndex = itemsList.IndexOf(droppedData);
					var targetIndex = itemsList.IndexOf(targetItem.DataContext);

					if (sourceIndex >= 0 && targetIndex >= 0 && sourceIndex != targetIndex)
					{
						// The target index is looked up again after removal because items after
						// the source shift down by one. Example: dragging A onto C in [A,B,C,D]
						// removes A to give [B,C,D], C is now at 1, moving down adds one to get 2,
						// and the insert yields [B,C,A,D]; dragging D onto B gives [A,D,B,C].
						var targetObject = targetItem.DataContext;
						itemsList.RemoveAt(sourceIndex);
						var newTargetIndex = itemsList.IndexOf(targetObject);
						if (sourceIndex < targetIndex)
							newTargetIndex++;
						itemsList.Insert(newTargetIndex, droppedData);

						// Refresh view if needed
						if (itemsSource != null)
							listBox.Items.Refresh();

						// Force selection update
						listBox.SelectedIndex = newTargetIndex;
					}
				}
				else if (itemsSource is INotifyCollectionChanged && itemsSource.GetType().IsGenericType)
				{
					// Handle generic collections
					var collectionType = itemsSource.GetType();

					// Look for Move method
					var moveMethod = collectionType.GetMethod("Move");
					if (moveMethod != null)
					{
						var sourceIndex = GetIndexOf(itemsSource, droppedData);
						var targetIndex = GetIndexOf(itemsSource, targetItem.DataContext);

						if (sourceIndex >= 0 && targetIndex >= 0 && sourceIndex != targetIndex)
						{
							// The item is moved by index from sourceIndex to targetIndex on the
							// collection.
							moveMethod.Invoke(itemsSource, new object[] { sourceIndex, targetIndex });
						}
					}
					else
					{
						// Try Remove and Insert methods
						var removeMethod = collectionType.GetMethod("Remove");
						var insertMethod = collectionType.GetMethod("Insert");

						if (removeMethod != null && insertMethod != null)
						{
							var sourceIndex = GetIndexOf(itemsSource, droppedData);
							var targetIndex = GetIndexOf(itemsSource, targetItem.DataContext);

							if (sourceIndex >= 0 && targetIndex >= 0 && sourceIndex != targetIndex)
							{
								// Example: dragging A onto C in [A,B,C,D] removes A, finds C
								// again at 1, adds one to get 2, and inserts to give [B,C,A,D].
								removeMethod.Invoke(itemsSource, new object[] { droppedData });
								var newTargetIndex = GetIndexOf(itemsSource, targetItem.DataContext);
								if (sourceIndex < targetIndex)
									newTargetIndex++;
								insertMethod.Invoke(itemsSource, new object[] { newTargetIndex, droppedData });
							}
						}
					}
				}
			}
		}
		// The drop is marked handled in every case, including when nothing was reordered.
		e.Handled = true;
	}

	/// <summary>
	/// Gives -1 when the item isn't found, when the collection has no IndexOf, or when IndexOf
	/// doesn't return an int.
	/// </summary>
	private static int GetIndexOf(object collection, object item)
	{
		if (collection is IList list)
			return list.IndexOf(item);

		var method = collection.GetType().GetMethod("IndexOf");
		if (method != null)
		{
			var result = method.Invoke(collection, new[] { item });
			return result is int index ? index : -1;
		}

		return -1;
	}

	private static ListBoxItem GetListBoxItemUnderMouse(ListBox listBox, Point position)
	{
		// Unlike GetItemAtPoint, this walks the full visual parent chain from the hit visual.
		var hitTestResult = VisualTreeHelper.HitTest(listBox, position);
		if (hitTestResult?.VisualHit != null)
		{
			var element = hitTestResult.VisualHit;
			while (element != null && !(element is ListBoxItem))
			{
				element = VisualTreeHelper.GetParent(element);
			}
			return element as ListBoxItem;
		}
		return null;
	}
}
