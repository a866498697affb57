// Stands in for the suite's QuaneniaSoftware.Windows.Data.Filtering.DataFilterBase: a filter that the suite's item
// controls (TreeListBox, TreeListView, PropertyGrid) ask, item by item, whether to show. A filter whose conditions
// change raises FilterChanged, and the controls that use it filter their items again.
using System;

namespace QuaneniaSoftware.Windows.Data.Filtering
{
	/// <summary>What a filter decides about one item.</summary>
	public enum DataFilterResult
	{
		/// <summary>The item is shown.</summary>
		Included,
		/// <summary>The item is hidden, and with it everything beneath it.</summary>
		Excluded,
	}

	public abstract class DataFilterBase
	{
		/// <summary>Raised when the filter's conditions change, so that its users filter again.</summary>
		public event EventHandler FilterChanged;

		/// <param name="item">The item to decide about.</param>
		/// <param name="context">The control that asks (or null).</param>
		public abstract DataFilterResult Filter (object item, object context);

		protected void RaiseFilterChangedEvent () => FilterChanged?.Invoke (this, EventArgs.Empty);
	}
}
