/*
 * Adds type-ahead selection to a TreeView through the attached IsEnabled property, which hooks or
 * unhooks preview text and key handlers. Typed characters build a prefix that is matched, ignoring
 * case, against the headers of items reachable through expanded nodes. The first match after the
 * current selection is selected and scrolled into view. The prefix and its timer are static, so
 * every enabled tree shares them. The prefix clears one second after the last character, or at
 * once on an arrow key, Escape, Enter or Tab.
 */
namespace LINQPad.UI {

    /// <summary>
    /// Implements Type-ahead/Auto-search now supported by only list and combo box.
    /// </summary>
    public static class TreeViewTypeAhead
    {
        static string _searchString = "";

        /// <summary>
        /// Auto-search based on tree node items.
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(TreeViewTypeAhead), new PropertyMetadata(default(bool), OnIsEnabledChanged));

        public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);

        public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);


        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var treeView = d as TreeView;
            if (treeView != null)
            {
                if ((bool)e.NewValue)
                {
                    treeView.PreviewTextInput += TreeView_PreviewTextInput;
                    treeView.PreviewKeyDown   += TreeView_PreviewKeyDown;
                }
                else
                {
                    treeView.PreviewTextInput -= TreeView_PreviewTextInput;
                    treeView.PreviewKeyDown   -= TreeView_PreviewKeyDown;
                }
            }
        }

        static void TreeView_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Text))
                return;
            
            // Computed before appending, this is true when every earlier character equals the new
            // one, as when a is typed twice.
            var isRepeatingKey = _searchString.Length > 0 && e.Text.Length == 1 && _searchString.All(c => c == e.Text[0]);
            
            _searchString += e.Text;
            SearchAndSelect((TreeView)sender, isRepeatingKey);
            
            ResetTimerDelay();
        }

        static void TreeView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Escape || e.Key == Key.Return || e.Key == Key.Tab)
                ResetSearch();
        }

        static void SearchAndSelect(TreeView treeView, bool isRepeatingKey)
        {
            var expandedItems = EnumerateExpandedItems(treeView).ToList();
            var startIndex    = treeView.SelectedItem is TreeViewItem tvi ? expandedItems.IndexOf(tvi) : -1;

            if (expandedItems.Count == 0)
                return;

            // A one-character prefix starts after the current item so that repeating a letter
            // moves on, while a longer prefix may keep the current item if it still matches.
            if (search(_searchString, _searchString.Length == 1))
                return;

            // If nothing starts with a repeated letter such as aa and the selection starts with a,
            // this cycles to the next item starting with a instead.
            if (isRepeatingKey && treeView.SelectedItem is TreeViewItem tvi2 && GetHeaderText(tvi2).StartsWith(_searchString.Substring(0, 1), StringComparison.OrdinalIgnoreCase))
                search(_searchString.Substring(0, 1), true);

            bool search(string prefix, bool skipCurrentItem)
            {
                // Visits Count + 1 positions, wrapping with the modulus. For example, with 5 items
                // and start 2, skipping gives j = 3, 4, 0, 1, 2; with no selection, start is -1
                // and j runs from 0 to 4.
                for (var i = skipCurrentItem ? 1 : 0; i <= expandedItems.Count; i++)
                {
                    var j        = (startIndex + i + expandedItems.Count) % expandedItems.Count;
                    var item     = expandedItems[j];
                    var headerText = GetHeaderText(item);

                    if (headerText.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        item.IsSelected = true;
                        item.BringIntoViewForReal(force: true, animate: false);
                        
                        return true;
                    }
                }

                return false;
            }
        }

        static IEnumerable<TreeViewItem> EnumerateExpandedItems(ItemsControl parent)
        {
            for (var i = 0; i < parent.Items.Count; i++)
            {
                var item = parent.Items[i];
                // Only items that are TreeViewItem objects are visited, and any other item is
                // skipped along with everything under it.
                if (item is not TreeViewItem tvi)
                    continue;

                yield return tvi;

                if (tvi.IsExpanded && tvi.Items.Count > 0)
                    foreach (var child in EnumerateExpandedItems(tvi))
                        yield return child;
            }
        }

        static string GetHeaderText(TreeViewItem item) => item is TreeViewItemEx x ? x.Text : item?.Header?.ToString() ?? "";

        /// <summary>
        /// Created on first use. Stopping and restarting makes the one-second reset count from the
        /// latest keystroke.
        /// </summary>
        static void ResetTimerDelay()
        {
            if (_timer == null)
            {
                _timer      = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.0) };
                _timer.Tick += (_, _) => ResetSearch();
            }

            _timer.Stop();
            _timer.Start();
        }

        static void ResetSearch()
        {
            _searchString = "";
            _timer?.Stop();
        }

        static DispatcherTimer _timer;
    }
}
