// Stands in for the suite's QuaneniaSoftware.Windows.Data.Filtering.PredicateFilter: a data filter that includes the
// items for which its predicate returns true (all items while it has no predicate).
using System;

namespace QuaneniaSoftware.Windows.Data.Filtering
{
	public class PredicateFilter : DataFilterBase
	{
		Predicate<object> _predicate;

		public Predicate<object> Predicate
		{
			get => _predicate;
			set { _predicate = value; RaiseFilterChangedEvent (); }
		}

		public override DataFilterResult Filter (object item, object context)
			=> _predicate == null || _predicate (item) ? DataFilterResult.Included : DataFilterResult.Excluded;
	}
}
