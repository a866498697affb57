/*
 * Lets the user reorder two lists of names, scripts and folders, by dragging within each list.
 * Each name is wrapped in a NamedItem inside an ObservableCollection, which is the hidden root of
 * a TreeListView, and a custom adapter handles drag and drop. InitializeDataObject packs the
 * dragged items' paths and the source control into the data object. OnDragOver resolves those
 * paths to decide whether to show a Move cursor, and OnDrop resolves them again, validates them
 * and moves each item within its parent collection. After the dialog closes, SortedQueries and
 * SortedFolders read the collections back in their new order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

using static LINQPad.UI.Dialogs.ReorderQueriesWindow;

using QuaneniaSoftware.Windows.Controls.Grids;

namespace LINQPad.UI.Dialogs;

class ReorderQueriesWindow : DialogWindow
{
    /// <summary>
    /// _queryItems backs the Files list and _folderItems the Folders list; each is the RootItem of
    /// its list box, so OnDrop rearranges these collections in place.
    /// </summary>
    ObservableCollection<NamedItem> _queryItems, _folderItems;

    public ReorderQueriesWindow(string[] queries, string[] folders)
    {
        _queryItems = new ObservableCollection<NamedItem>(queries.Select(i => new NamedItem { Name = i }));
        _folderItems = new ObservableCollection<NamedItem>(folders.Select(i => new NamedItem { Name = i }));

        // Size scales with the combined zoom, e.g. a zoom of 1.5 gives a 900 by 750 window.
        Width = 600 * ThemerX.CombinedZoom;
        Height = 500 * ThemerX.CombinedZoom;
        Title = "Drag and Drop to Reorder Scripts";

        // Buttons dock at the bottom and the rest is a one-row grid of two equal star columns
        // around a 5-pixel gap column, Files in column 0 and Folders in column 2.
        Content = new DockPanel
        {
            Margin = WindowEx.StandardWindowContentMargin,
            Children =
            {
                ButtonPanel.OKCancel(out btnOK, true, "OK").SetDock(Dock.Bottom).SetMargin(top: 9)
                    .AddChildren("Reordering scripts is useful when creating a sample library".ToTextBlock().LeftAligned().VerticallyCentered()),
                
                new Grid()
                    .AddColumnDefinitions(new GridLength(100, GridUnitType.Star), new GridLength(5), new GridLength(100, GridUnitType.Star))
                    .AddRowDefinitions(1)
                    .AddChildren(
                        new DockPanel { Children = {
                            new Label { Content = "Files", Padding = new Thickness(1) }.SetDock(Dock.Top).SetMargin(bottom: 3),
                            (lst1 = CreateListBox(_queryItems, nameof(NamedItem.Name))) } },

                        new DockPanel { Children = {
                            new Label { Content = "Folders", Padding = new Thickness(1) }.SetDock(Dock.Top).SetMargin(bottom: 3),
                            (lst2 = CreateListBox(_folderItems, nameof(NamedItem.Name))) } }.SetRowColumn(0, 2)
                    )
            }
        };
    }

    Button btnOK;
    TreeListBox lst1;
    TreeListBox lst2;

    /// <summary>
    /// Each property projects the collection's current order to names, so reading it after the
    /// user's drags returns the reordered array.
    /// </summary>
    public string[] SortedQueries => _queryItems.Select(x => x.Name).ToArray();
    public string[] SortedFolders => _folderItems.Select(x => x.Name).ToArray();

    /// <summary>
    /// Builds a flat list: the hidden root's elements appear as top-level rows, extended selection
    /// lets several rows be dragged together, and ReorderableListAdapter supplies structure and
    /// drag-drop behavior.
    /// </summary>
    TreeListBox CreateListBox(object model, string displayMemberPath) => new TreeListView
    {
        RootItem = model,
        IsRootItemVisible = false,
        CanDragItems = true,
        AllowDrop = true,
        MultiDragKind = TreeMultiDragKind.DiscontiguousSiblings,
        SelectionMode = SelectionMode.Extended,
        ItemAdapter = new ReorderableListAdapter(),
        DisplayMemberPath = displayMemberPath,

        AreColumnHeadersVisible = false,
        ExpansionColumnIndex = -1,

        Columns =
        {
            new TreeListViewColumn
            {
                // One headerless star column fills the list's width; the 1000 weight matters only
                // relative to other star columns, and there are none.
                Width = new GridLength(1000, GridUnitType.Star),
            }
        }
    };

    /// <summary>
    /// Names are wrapped because string implements IEnumerable, and the adapter treats any
    /// IEnumerable as an expandable node with children; a NamedItem is a leaf.
    /// </summary>
    record NamedItem
    {
        public string Name { get; set; }

        /// <summary>
        /// Overridden so GetPath yields just the name; the record's generated ToString would add
        /// the type and property names.
        /// </summary>
        public override string ToString() => Name;
    }

    class ReorderableListAdapter : TreeListBoxItemAdapter
    {
        /// <summary>
        /// The root collection yields its NamedItems as children; leaves yield an empty array
        /// rather than null.
        /// </summary>
        public override IEnumerable GetChildren(TreeListBox ownerControl, object item)
            => item as IEnumerable ?? new object[0];

        /// <summary>
        /// An item's path is its name, so GetItemByFullPath can turn a dragged name back into an
        /// item in whichever control is asked.
        /// </summary>
        public override string GetPath(TreeListBox ownerControl, object item)
            => item.ToString();

        public override TreeItemExpandability GetExpandability(TreeListBox ownerControl, object item, int depth)
            => item is IEnumerable ? TreeItemExpandability.Always : TreeItemExpandability.Never;

        public override DragDropEffects InitializeDataObject(
            TreeListBox sourceControl, System.Windows.IDataObject dataObject, System.Collections.Generic.IEnumerable<object> items)
        {
            if (sourceControl == null)
                throw new ArgumentNullException(nameof(sourceControl));
            if (dataObject == null)
                throw new ArgumentNullException(nameof(dataObject));
            if (items == null)
                throw new ArgumentNullException(nameof(items));

            // One full path per line; OnDragOver and OnDrop split on CR and LF and skip the empty
            // pieces that AppendLine's line endings leave.
            var output = new StringBuilder();
            foreach (var item in items)
                output.AppendLine(sourceControl.GetFullPath(item));
            // Data is set only when at least one item was dragged; the Source entry lets OnDrop
            // reject drops into the other list.
            if (output.Length > 0)
            {
                dataObject.SetData("QuaneniaSoftware.TreeListBox.Items", output.ToString());
                dataObject.SetData("QuaneniaSoftware.TreeListBox.Source", sourceControl);
            }

            // Move is offered even when nothing was packed; OnDragOver then finds no Items data
            // and refuses the drop.
            return DragDropEffects.Move;
        }

        public override TreeItemDropArea OnDragOver(
            DragEventArgs e, TreeListBox targetControl, object targetItem, TreeItemDropArea dropArea)
        {
            // Normalize the drop area
            if (dropArea == TreeItemDropArea.On)
                dropArea = TreeItemDropArea.Before;

            // Very basic check
            if (targetItem != null && dropArea != TreeItemDropArea.None && e.Data.GetDataPresent("QuaneniaSoftware.TreeListBox.Items"))
            {
                // Verify the data type

                if ((e.Data.GetData("QuaneniaSoftware.TreeListBox.Items") is string data) && !string.IsNullOrEmpty(data))
                {
                    // Only the first path that resolves in the target control is needed here, as a
                    // quick sign the drag holds this list's items; full validation waits for
                    // OnDrop.
                    object toDropObject = null;
                    foreach (var path in data.Split(new char[] { '\r', '\n' }))
                    {
                        if (!String.IsNullOrEmpty(path))
                        {
                            var objToDrop = targetControl.GetItemByFullPath(path);
                            if (objToDrop != null)
                            {
                                toDropObject = objToDrop;
                                break;
                            }
                        }
                    }
                    if (toDropObject != null)
                    {
                        // Can all the dropped source items be dropped into the target collection?
                        var itemNavigator = targetControl.GetItemNavigator(toDropObject);
                        if (itemNavigator != null)
                        {
                            // Verify Move is allowed and show default Move cursor
                            if ((e.AllowedEffects & DragDropEffects.Move) == DragDropEffects.Move)
                            {
                                e.Effects = DragDropEffects.Move;
                                e.Handled = true;
                            }

                            // Does valid data exist for the drop?
                            if (e.Effects == DragDropEffects.Move)
                                return dropArea;
                        }
                    }
                }
            }

            // Every failed check ends here, clearing the cursor effect and reporting no drop area.
            e.Effects = DragDropEffects.None;
            return TreeItemDropArea.None;
        }

        public override void OnDrop(
            DragEventArgs e, TreeListBox targetControl, object targetItem, TreeItemDropArea dropArea)
        {
            // The allowed effects are saved before clearing e.Effects, so every early return below
            // reports no effect and Move is set only once all checks pass.
            var defaultEffects = e.Effects;
            e.Effects = DragDropEffects.None;
            var targetItemsOwner = targetItem;

            // Normalize the drop area
            if (dropArea == TreeItemDropArea.On)
                dropArea = TreeItemDropArea.Before;

            // Very basic check
            if (targetItemsOwner != null && dropArea != TreeItemDropArea.None && e.Data.GetDataPresent("QuaneniaSoftware.TreeListBox.Items"))
            {
                // Insertion index in the parent collection for the first dropped item; it stays 0
                // if no navigator is found for the target.
                int targetItemIndex = 0;
                switch (dropArea)
                {
                    case TreeItemDropArea.Before:
                    case TreeItemDropArea.After:
                        {
                            var navigator = targetControl.GetItemNavigator(targetItem);
                            if (navigator != null)
                            {
                                // The original target row is kept so its index can be found after
                                // targetItem and targetItemsOwner switch to the parent collection.
                                var targetItemCopy = targetItemsOwner;

                                // Step up to the parent item
                                if (!navigator.GoToParent())
                                    return;

                                // The parent becomes the target collection
                                targetItem = navigator.CurrentItem;
                                targetItemsOwner = targetItem;
                                if (targetItemsOwner == null)
                                    return;

                                // Calculate a new target index
                                var oldTargetItemIndex = ((IList)targetItemsOwner).IndexOf(targetItemCopy);
                                // Example: dropping After the row at index 2 gives index 3; Before
                                // it gives 2.
                                if (oldTargetItemIndex != -1)
                                    targetItemIndex = oldTargetItemIndex + (dropArea == TreeItemDropArea.After ? 1 : 0);
                            }
                        }
                        break;
                }

                if ((e.Data.GetData("QuaneniaSoftware.TreeListBox.Items") is string data) && !string.IsNullOrEmpty(data))
                {
                    // All resolvable paths are gathered in data order; unresolvable ones are
                    // skipped.
                    var dropObjects = new List<object>();
                    foreach (var path in data.Split(new char[] { '\r', '\n' }))
                    {
                        if (!String.IsNullOrEmpty(path))
                        {
                            var objToDrop = targetControl.GetItemByFullPath(path);
                            if (objToDrop != null)
                                dropObjects.Add(objToDrop);
                        }
                    }

                    if (dropObjects.Count > 0)
                    {
                        // Paths are item names, so a path can resolve in the other list; the source
                        // control must be this one.
                        if (!ReferenceEquals(e.Data.GetData("QuaneniaSoftware.TreeListBox.Source"), targetControl))
                        {
                            MessageBox.Show("Cannot drop from a different control.", "Drag and Drop", MessageBoxButton.OK);
                            return;
                        }

                        // Can all the dropped source items be dropped into the target collection?
                        foreach (var objToDrop in dropObjects)
                        {
                            // Is the target item one of the source items?
                            if (objToDrop == targetItem)
                            {
                                MessageBox.Show("Cannot drop an item on itself.", "Drag and Drop", MessageBoxButton.OK);
                                return;
                            }

                            // Is the drag-and-drop being performed in the same treelistbox?
                            var itemNavigator = targetControl.GetItemNavigator(objToDrop);
                            if (itemNavigator == null)
                            {
                                MessageBox.Show("Cannot drop from a different control.", "Drag and Drop", MessageBoxButton.OK);
                                return;
                            }

                            // Is the destination an ancestor?
                            if (itemNavigator.GoToCommonAncestor(targetItem))
                            {
                                // GoToCommonAncestor leaves the navigator on the shared ancestor;
                                // if that is the dragged item itself, the target lies beneath it.
                                if (itemNavigator.CurrentItem == objToDrop)
                                {
                                    MessageBox.Show("Cannot drop onto a descendant item.", "Drag and Drop", MessageBoxButton.OK);
                                    return;
                                }
                            }
                        }

                        // Verify Move is allowed and show default Move cursor
                        if ((defaultEffects & DragDropEffects.Move) == DragDropEffects.Move)
                        {
                            e.Effects = DragDropEffects.Move;
                            e.Handled = true;
                        }

                        // Move the source items
                        foreach (var objToDrop in dropObjects)
                        {
                            // First, remove the item
                            var itemNavigator = targetControl.GetItemNavigator(objToDrop);
                            // Each item is removed from its own parent and reinserted into
                            // targetItemsOwner one at a time, so dropped items keep their data
                            // order.
                            if (itemNavigator.GoToParent())
                            {
                                var itemToRemove = objToDrop;
                                if ((itemNavigator.CurrentItem is System.Collections.IList collection) && (itemToRemove != null) && (collection != null))
                                {
                                    var itemToRemoveIndex = collection.IndexOf(itemToRemove);
                                    // If an item is not found in its parent list, the loop stops
                                    // and the later items stay where they are.
                                    if (itemToRemoveIndex != -1)
                                    {
                                        // Removing an item before the insertion point shifts later
                                        // elements left, so the index drops by one. Example: in
                                        // [A,B,C,D], dragging A and B After D starts at 4;
                                        // removing A makes it 3, giving [B,C,D,A] then 4; removing
                                        // B makes it 3 again, giving [C,D,A,B].
                                        if ((collection == targetItemsOwner) && (itemToRemoveIndex < targetItemIndex))
                                            targetItemIndex--;
                                        collection.RemoveAt(itemToRemoveIndex);
                                    }
                                    else
                                        break;
                                }
                                else
                                    break;

                                ((System.Collections.IList)targetItemsOwner).Insert(Math.Max(0, Math.Min(((System.Collections.IList)targetItemsOwner).Count, targetItemIndex++)), itemToRemove);
                                // The insert above clamps the index to 0..Count and advances it so
                                // the next item follows this one; focus goes to the last dropped
                                // item once it is placed.
                                if (dropObjects[dropObjects.Count - 1] == objToDrop)
                                    targetControl.FocusItem(itemToRemove);
                            }
                        }
                    }
                }
            }
        }
    }
}
