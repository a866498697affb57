using Xunit;

namespace LINQPad.Runtime.Tests;

public class ChartTests
{
	[Fact]
	public void A_single_series_of_composite_values_expands_into_one_series_per_numeric_member()
	{
		var sales = new[] { new { Month = "Jan", Units = 3, Revenue = 4.5m }, new { Month = "Feb", Units = 7, Revenue = 9m } };
		var chart = new LINQPadChart (sales.Select (s => s.Month)).AddYSeries (sales, Util.SeriesType.Line, "Sales");

		var expanded = chart.ExpandSingleSeries ();

		Assert.NotSame (chart, expanded);
		Assert.Equal (["Jan", "Feb"], expanded.XSeries);
		Assert.Equal (["Units", "Revenue"], expanded.YSeries.Select (s => s.Name));
		Assert.All (expanded.YSeries, s => Assert.Equal (Util.SeriesType.Line, s.SeriesType));
		Assert.Equal ([3, 7], expanded.YSeries[0].Values);
		Assert.Equal ([4.5m, 9m], expanded.YSeries[1].Values);

		// Numbers, and charts of several series, are drawn as they are.
		var plain = new LINQPadChart (new[] { 1, 2 }).AddYSeries (new[] { 10, 20 });
		Assert.Same (plain, plain.ExpandSingleSeries ());
		Assert.Same (expanded, expanded.ExpandSingleSeries ());
	}
}
