/*
 * Sizes the columns of a GridView-based ListView: columns the user has dragged keep their width,
 * content-sized columns (NaN entries) take their measured width, and the other columns share the
 * leftover width by their weights. EnableSmartColumnSizing routes column width changes, list
 * resizes, scrolls and collection changes into one sizing action and one visibility notifier, each
 * guarded against re-entry. SmartSizeColumns measures headers and the cells of realized rows to
 * get desired widths, then hands out the space. The remaining helpers find visible items from the
 * panel's offset or from each row's position.
 */
using LINQPad.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections;
using System.Windows;
using System.Collections.Specialized;
using Size = System.Windows.Size;
using System.Diagnostics;

namespace LINQPad.UI;

static partial class WpfListViewHelper
{
  /// <summary>
  /// columnSizes needs one entry per column: NaN sizes that column to its content, and any other
  /// value is a proportional weight. The returned action runs a sizing pass, and its bool argument
  /// asks for throttling. The method returns null if the template has no ScrollViewer.
  /// </summary>
  public static Action<bool> EnableSmartColumnSizing(this ListView listView, INotifyCollectionChanged onChanged, params double[] columnSizes)
  {
    // Columns are fitted to the presenter width, so no horizontal scroll bar is shown.
    ScrollViewer.SetHorizontalScrollBarVisibility(listView, ScrollBarVisibility.Hidden);
    if (listView.View is not GridView gv) throw new InvalidOperationException("EnableSmartColumnSizing is only for GridView-based ListViews.");
    if (columnSizes.Length != gv.Columns.Count) throw new ArgumentOutOfRangeException(nameof(columnSizes), "Does not match grid column count.");
    //For each Proportional GridViewColumn, listen to Width changes. If they manually resize, 
    //we'll need to create an array that will be used when doing the manual layout.
    bool[]? manuallySizedColumns = null;
    Action createManualSizingArray = () =>
    {
      // Reallocating when the column count changes clears every manual flag.
      if (manuallySizedColumns is null || manuallySizedColumns.Length != gv.Columns.Count) manuallySizedColumns = new bool[gv.Columns.Count];
    };
    bool autoSizingColumns = false, informingVisible = false;
    foreach (var c in gv.Columns)
    {
      var i = gv.Columns.IndexOf(c);
      ((System.ComponentModel.INotifyPropertyChanged)c).PropertyChanged += (sender, e) =>
      {
        if (e.PropertyName == "Width")
        {
          // SmartSizeColumns changes widths only while autoSizingColumns is true, so only width
          // changes from elsewhere, such as a user drag, mark a column as manual.
          if (!autoSizingColumns)
          { // See if manually sizing.
            createManualSizingArray();
            manuallySizedColumns![i] = true;
            // Widths below 20 are raised to 20. This assignment raises the handler again, which
            // marks the same slot.
            if (c.Width < 20) c.Width = 20;
          }
        }
      };
    }

    // Get the ScrollViewer.
    listView.ApplyTemplate();
    // ApplyTemplate above builds the visual tree, so the ScrollViewer can be found here.
    if (GetScrollViewer(listView) is not { } scrollViewer) return null!;

    //State to keep repeated sizings of ~same data to happen at most at intervals of resizeThrottler
    var resizeThrottler = new Debouncer(30);
    // The first five throttled requests run at once, so sizing is quick while data first arrives.
    int graceFastSizes = 5;
    Action<bool> sizeColumns = async (bool delay) =>
    {
      // A request that arrives while a pass or its throttle wait is under way is dropped, not
      // queued.
      if (autoSizingColumns) return;
      autoSizingColumns = true;

      if (delay && graceFastSizes > 0)
      {
        --graceFastSizes;
        delay = false;
      }
      // A false result from WaitAsync abandons this request.
      if (delay && !await resizeThrottler.WaitAsync()) { autoSizingColumns = false; return; }

      createManualSizingArray();
      try { SmartSizeColumns(listView, gv, scrollViewer, columnSizes, manuallySizedColumns!); }
      finally { autoSizingColumns = false; }
    };

    //Create an informVisible function that just runs InformVisible and sets a flag if
    //already running.
    Action<int> informVisible = async (int delay) =>
    {
      // Only one notification waits at a time, and calls made during the delay are dropped.
      if (informingVisible) return;
      informingVisible = true;
      // The delay lets layout settle before visible rows are looked up.
      if (delay > 0)
        await Task.Delay(delay);
      try { InformVisible(listView); }
      finally { informingVisible = false; }
    };

    //Size once initially
    sizeColumns(false);

    //Listen for ListView size changes, and informVisible change
    listView.SizeChanged += (a, b) =>
    {
      informVisible(200);
      sizeColumns(false);
    };

    scrollViewer.ScrollChanged += (a, b) =>
    {
      informVisible(100);
      // Scrolling brings other rows into measurement and fires often, so it asks for a throttled
      // pass.
      sizeColumns(true);
    };

    // Zero insets keep the presenter's ActualWidth, which is the total being shared, from being
    // reduced.
    scrollViewer.Padding = scrollViewer.Margin = new Thickness(0);

    var lastCC = new Stopwatch();

    //Handle ItemsSource changed

    NotifyCollectionChangedEventHandler ccHandler = (a, b) =>
    {
      // Changes less than 50 ms apart ask for a throttled pass. The stopwatch starts stopped at 0,
      // so the first change also counts as fast.
      var delay = lastCC.ElapsedMilliseconds < 50;
      lastCC.Restart();
      // BeginInvoke queues the pass behind the current dispatcher work.
      listView.Dispatcher.BeginInvoke(() => sizeColumns(delay));
    };

    if (onChanged is not null)
    {
      onChanged.CollectionChanged += ccHandler;
      // The handler is removed on Unloaded, so the collection no longer holds it.
      listView.Unloaded += (a, b) => onChanged.CollectionChanged -= ccHandler;
    }

    return sizeColumns;
  }

  private static void InformVisible(ListView lv)
  {
    // Only visible items that implement IInformVisible are notified.
    foreach (var r in lv.GetVisibleItems().OfType<IInformVisible>()) r.InformVisible();
  }

  /// <summary>
  /// Each width that is set is subtracted from total, so later stages share only what is left.
  /// Manual columns keep their width, NaN columns get the larger of header and cell width, and the
  /// rest are shared by weight.
  /// </summary>
  static void SmartSizeColumns(ListView lv, GridView gv, ScrollViewer scrollViewer, double[] smartStarSizes, bool[] manuallySizedColumns)
  {
    var presenter = (ItemsPresenter)scrollViewer.Content;
    if (presenter is null) return;

    var total = presenter.ActualWidth;

    //Do all non-proportional columns first
    var sizedColumns = new bool[gv.Columns.Count];

    for (var i = 0; i < gv.Columns.Count; i++)
    {
      if (manuallySizedColumns[i])
      {
        total -= gv.Columns[i].ActualWidth;
        sizedColumns[i] = true;
      }
    }

    for (var i = 0; i < gv.Columns.Count; i++)
    {
      if (!sizedColumns[i])
      {
        //A NaN size means the column is sized to its content.
        if (double.IsNaN(smartStarSizes[i]))
        {
          var headerWidth = GetColumnHeaderSize(lv, gv, i);
          total -= SetWidth(gv.Columns[i], Math.Max(headerWidth, GetColumnSize(lv, gv, i)));
          sizedColumns[i] = true;
        }
      }
    }

    // Each unsized column wants the larger of its header and its widest visible cell. Columns
    // already sized count as 0.
    var desiredWidths = gv.Columns.Select((c, n) => sizedColumns[n] ? 0 :
      Math.Max(GetColumnHeaderSize(lv, gv, n), GetColumnSize(lv, gv, n))).ToArray();
    var desiredTotal = desiredWidths.Sum();

    //If all desired widths fit, share out the spare width proportionally.
    var proportionalTotal = gv.Columns.Select((c, n) => sizedColumns[n] || double.IsNaN(smartStarSizes[n]) ? 0 : smartStarSizes[n]).Sum();
    // Everything fits, so each proportional column gets its desired width plus a weighted share of
    // the spare. Example: total 500, desired widths 100 and 200, weights 1 and 3: retro = 200/4 =
    // 50, giving widths 150 and 350.
    if (proportionalTotal > 0 && desiredTotal < total)
    {
      var available = gv.Columns.Select((c, n) => sizedColumns[n] ? 0 : c.Width).Sum();
      // If the current widths already fill the space to within 2, nothing is changed unless some
      // column is narrower than it wants. Otherwise the current widths become the weights.
      if (Math.Abs(available - total) < 2)
      {
        if (!gv.Columns.Where((c, n) => !sizedColumns[n] && c.Width < desiredWidths[n] - .1).Any()) return; // already good to go..

        var w = gv.Columns.Select((c, n) => sizedColumns[n] ? 0 : c.Width).ToArray();
        // NaN (auto) widths can't serve as weights, so all columns get equal weights instead.
        if (w.Any(double.IsNaN)) w = gv.Columns.Select((c, n) => sizedColumns[n] ? 0 : 1d).ToArray();
        smartStarSizes = w;
        proportionalTotal = smartStarSizes.Sum();
      }
      else
      {
        // The current widths no longer fill the space, so fall back to equal proportions.
        var asProportions = gv.Columns.Select((c, n) => sizedColumns[n] ? 0 : 1d).ToArray();
        smartStarSizes = asProportions;
        proportionalTotal = smartStarSizes.Sum();
      }

      var retro = (total - desiredTotal) / proportionalTotal;
      for (var i = 0; i < gv.Columns.Count; i++)
      {
        if (!sizedColumns[i])
        {
          var intended = smartStarSizes[i];
          var c = gv.Columns[i];
          SetWidth(c, desiredWidths[i] + retro * intended);
        }
      }
      return;
    }

    //We won't reach here if the manual calls above have finished the job

    if (proportionalTotal > 0)
    {
      // Working copy of the weight total, which shrinks as columns are settled.
      var proportionalTotalX = proportionalTotal;

      //The goal is to size things according to the proportional values, and any column whose desired size < intended size
      //is resized before the calculation begins, and the loop run again.
      while (sizedColumns.Any(c => !c))
      {
        // A total below 1 is replaced by 50, so widths stay positive.
        if (total < 1) total = 50;
        var factor = total / proportionalTotalX;
        var anyManuallySized = false;

        for (var i = 0; i < gv.Columns.Count; i++)
        {
          //Columns whose content fits within their share get their desired width and leave the totals.
          if (!sizedColumns[i] && desiredWidths[i] <= factor * smartStarSizes[i])
          {
            total -= SetWidth(gv.Columns[i], desiredWidths[i]);
            if (total < 1)
              total = 50;

            proportionalTotalX -= smartStarSizes[i];
            sizedColumns[i] = anyManuallySized = true;
          }
        }

        //None left. Change values of proportional columns so they fill out the rest.
        if (!anyManuallySized)
        {
          var f = total / proportionalTotalX;
          for (var i = 0; i < gv.Columns.Count; i++)
          {
            if (!sizedColumns[i])
              SetWidth(gv.Columns[i], f * smartStarSizes[i]);
          }
          break;
        }
      }
    }
  }

  static double SetWidth(GridViewColumn c, double value)
  {
    // Changes under 0.1 are skipped to avoid layout passes. The method returns the width the
    // column ends up with, which callers subtract.
    if (Math.Abs(c.Width - value) < .1) return c.Width; //Reduce layouts when no important change.
    else return c.Width = value;
  }

  static ScrollViewer? GetScrollViewer(ListView lv)
  {
    if (VisualTreeHelper.GetChildrenCount(lv) == 0) return null;

    // The cast throws if the first visual child is not a Decorator.
    var element = (Decorator)VisualTreeHelper.GetChild(lv, 0);
    return element.Child as ScrollViewer;
  }

  static double GetColumnSize(ListView lv, GridView gv, int colIndex)
  {
    // Only rows that have been realized are measured, so content widths follow what is on screen.
    var gvrps = GetVisibleRowPresenters(lv);

    var containers = gvrps.Where((GridViewRowPresenter rp) => rp is not null).Select(rp => (rp, child: (UIElement)VisualTreeHelper.GetChild(rp, colIndex))).ToArray();

    foreach (var (rp, child) in containers)
    {
      child.Measure(new Size(lv.ActualWidth, rp.ActualHeight));
    }
    // Returns 0 when no rows are realized, so the header width decides.
    if (containers.Length == 0) return 0;

    return containers.Max(c => c.child.DesiredSize.Width);
  }

  public static GridViewRowPresenter? GetRowPresenterFromItem(this ListView lv, object item) =>
    lv.ItemContainerGenerator.ContainerFromItem(item).FindVisualChild<GridViewRowPresenter>();

  public static IEnumerable<object> GetVisibleItems(this ListView lv)
  {
    var panel = lv.FindVisualChild<VirtualizingStackPanel>();
    if (lv.Items.Count == 0 || panel is null) yield break;

    var scrollUnit = lv.GetValue(VirtualizingPanel.ScrollUnitProperty) as ScrollUnit?;

    // In Pixel mode each realized container's position is checked against the viewport. Otherwise
    // (Item mode) VerticalOffset and ViewportHeight are item counts.
    if (scrollUnit.Equals(ScrollUnit.Pixel))
    {
      for (var i = 0; i < lv.Items.Count; i++)
      {
        if (lv.ItemContainerGenerator.ContainerFromIndex(i) is not ListViewItem item) continue;
        var itemTop = item.TranslatePoint(default, lv).Y;
        var itemBottom = itemTop + item.ActualHeight;
        // Partly shown rows count: the bottom must be at or below the top and the top at or above
        // the viewport height.
        if (itemBottom >= 0 && itemTop <= panel.ViewportHeight) yield return lv.Items[i]!;
      }
    }
    else
    {
      var first = (int)panel.VerticalOffset;
      var count = (int)panel.ViewportHeight;
      // Example: offset 10 and viewport 20 yield items 10 through 31, stopping early at the end of
      // the list.
      for (var i = first; i <= first + count + 1; i++)
      {
        if (i >= lv.Items.Count) yield break;
        yield return lv.Items[i]!;
      }
    }
  }

  public static double GetColumnHeaderSize(ListView lv, GridView gv, int colIndex)
  {
    var gch = lv.FindVisualChild<GridViewHeaderRowPresenter>();
    if (gch is null) return 0;

    int count = VisualTreeHelper.GetChildrenCount(gch);

    for (int i = 0; i < count; i++)
    {
      // Headers are matched by column reference. The result is 0 when no matching header exists.
      if (VisualTreeHelper.GetChild(gch, i) is GridViewColumnHeader gvh && gvh.Column == gv.Columns[colIndex])
      {
        gvh.Measure(new Size(lv.ActualWidth, gch.ActualHeight));
        return gvh.DesiredSize.Width;
      }
    }

    return 0;
  }

  public static bool IsItemVisible(this ListView lv, object item)
  {
    var gch = lv.FindVisualChild<VirtualizingStackPanel>();
    if (lv.Items.Count == 0 || gch is null) return false;

    var i = lv.Items.IndexOf(item);
    if (i == -1) return false;

    // Offset and viewport are in item units. Example: offset 10 and viewport 20 accept indices 10
    // to 30 inclusive.
    return i >= gch.VerticalOffset && i <= gch.VerticalOffset + gch.ViewportHeight;
  }


  public static int GetFirstVisibleItem(this ListView lv)
  {
    var panel = lv.FindVisualChild<VirtualizingStackPanel>();
    if (lv.Items.Count == 0 || panel is null) return 0;

    return (int)panel.VerticalOffset;
  }

  public static int GetLastVisibleItem(this ListView lv)
  {
    var panel = lv.FindVisualChild<VirtualizingStackPanel>();
    if (lv.Items.Count == 0 || panel is null) return 0;

    // Ceiling counts a partly shown last row.
    return (int)Math.Ceiling(panel.VerticalOffset + panel.ViewportHeight);
  }
}
