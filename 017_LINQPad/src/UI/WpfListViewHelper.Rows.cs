/*
 * The rest of WpfListViewHelper: the row presenters of the items in view (null for an item whose row is not
 * realized), whose cells the column sizing measures.
 */
using System.Windows.Controls;

namespace LINQPad.UI;

static partial class WpfListViewHelper
{
  static IEnumerable<GridViewRowPresenter?> GetVisibleRowPresenters(ListView lv) =>
    lv.GetVisibleItems().Select(item => lv.ItemContainerGenerator.ContainerFromItem(item) is { } container ? container.FindVisualChild<GridViewRowPresenter>() : null).ToArray();
}
