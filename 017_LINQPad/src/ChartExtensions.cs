/*
 * Converts a LINQPadChart into a themed CustomChart and prints charts into bitmaps. ToWindowsChart
 * chooses the thread, and _ToWindowsChart builds one series per Y series over the shared X values,
 * plus one area and possibly a legend, before calling ApplyTheme. ToBitmap prints a chart into a
 * new bitmap, and DumpInline dumps that bitmap and returns the original chart.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms.DataVisualization.Charting;
using LINQPad.ExecutionModel;
using System.Windows.Controls;
using LINQPad.UI;

namespace LINQPad
{
	public static class ChartExtensions
	{
		public static System.Windows.Forms.DataVisualization.Charting.Chart ToWindowsChart(this LINQPadChart chart)
		{
			System.Windows.Forms.DataVisualization.Charting.Chart result = null;

			var server = Server.CurrentServer;

			// The result is read as soon as this call returns, so the delegate must have run by
			// then; with no server, or on the main query thread, the chart is built on the calling
			// thread.
			if (server != null && ! server.IsOnMainQueryThread)
				server.RunOnMessageLoopThreadIfAvailable (() => result = _ToWindowsChart (chart), true);
			else
				result = _ToWindowsChart (chart);

			return result;
		}

		public static LINQPadChart DumpInline (LINQPadChart chart, string heading = null) => DumpInline (chart, heading, 0, 0);

		public static LINQPadChart DumpInline (LINQPadChart chart, string heading, int width, int height)
		{
			ToBitmap (chart, width, height).Dump (heading);
			return chart;
		}

		public static LINQPadChart DumpInline (LINQPadChart chart, int width, int height)
		{
			ToBitmap (chart, width, height).Dump ();
			return chart;
		}

		public static Bitmap ToBitmap (this LINQPadChart chart) => ToBitmap (chart, 0, 0);

		public static Bitmap ToBitmap (this LINQPadChart chart, int width, int height)
		{
			// Zero or negative sizes fall back to defaults: a 1920-pixel working area gives a
			// width of 960 and a height of half that, 480.
			if (!(width > 0)) width = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width / 2;
			if (!(height > 0)) height = width / 2;

			var bitmap = new Bitmap (width, height);

			// The temporary control is disposed after painting; only the bitmap survives, owned by
			// the caller.
			using (var windowsChart = ToWindowsChart (chart))
			using (var graphics = Graphics.FromImage (bitmap))
				windowsChart.Printing.PrintPaint (graphics, new Rectangle (0, 0, width, height));

			return bitmap;
		}

		public static Bitmap ToBitmap (this System.Windows.Forms.DataVisualization.Charting.Chart chart) => ToBitmap (chart, 0, 0);

		public static Bitmap ToBitmap (this System.Windows.Forms.DataVisualization.Charting.Chart chart, int width, int height)
		{
			if (!(width > 0)) width = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width / 2;
			if (!(height > 0)) height = width / 2;

			var bitmap = new Bitmap (width, height);

			// The caller's chart is only painted here, never disposed, unlike in the LINQPadChart
			// overload.
			using (var graphics = Graphics.FromImage (bitmap))
				chart.Printing.PrintPaint (graphics, new Rectangle (0, 0, width, height));

			return bitmap;
		}

		static System.Windows.Forms.DataVisualization.Charting.Chart _ToWindowsChart (LINQPadChart chart)
		{
			var expanded = chart.ExpandSingleSeries ();
			
			// A different object back from ExpandSingleSeries goes through ToWindowsChart again,
			// so the thread check is repeated for it.
			if (expanded != chart)
				return expanded.ToWindowsChart();

			var c = new CustomChart ();

			foreach (var s in chart.YSeries)
			{
				// Pie is mapped directly; every other series type is parsed by name, so that name
				// must match a SeriesChartType member or Enum.Parse throws.
				var seriesChartType = s.Item1 == Util.SeriesType.Pie ? SeriesChartType.Pie : (SeriesChartType)Enum.Parse (typeof (SeriesChartType), s.Item1.ToString());
				
				var ss = new Series {ChartType = seriesChartType};
				// Sizes scale with the default font by integer division: a 15-pixel font gives a
				// border width of 3 and, below, a marker size of 3.
				ss.BorderWidth = System.Windows.Forms.Control.DefaultFont.Height/5;
				ss.Name = s.Item2;

				if (s.Item1 == Util.SeriesType.Pie) ss.CustomProperties = "PieDrawingStyle=Concave";

				ss.MarkerSize = System.Windows.Forms.Control.DefaultFont.Height/4;

				if (s.Item4 && chart.YSeries.Count > 1)
					ss.YAxisType = AxisType.Secondary;

				ss.Points.DataBindXY (chart.XSeries, s.Item3);

				ss.ToolTip = chart.YSeries.Count > 1 ? "#SER\n#VALX: #VAL" : "#VALX: #VAL";

				c.Series.Add (ss);
			}

			var	area = new ChartArea();
			
			// First() needs at least one Y series; with fewer than 100 points an interval of 1
			// forces every X label to be shown.
			if (area.AxisX.Interval == 0 && c.Series.First().Points.Count < 100)
				area.AxisX.Interval = 1;

			if (chart.YSeries.Count > 1)
				area.AxisY2.Enabled = AxisEnabled.True;

			area.AxisY.LineWidth = area.AxisY2.LineWidth = area.AxisX.LineWidth = 2;

			c.ChartAreas.Add (area);

			bool hasLabelAreas = chart.YSeries.Any (s => s.Item1 == Util.SeriesType.Bar || s.Item1 == Util.SeriesType.Pie);

			// A legend appears only with several series and no bar or pie; otherwise the area
			// fills 99 percent of the chart, one percent down.
			if (chart.YSeries.Count > 1 && ! hasLabelAreas)
			{
				var legend = new Legend("Legend");
				c.Legends.Add (legend);
				legend.Docking = Docking.Bottom;
			}
			else
				area.Position = new ElementPosition (0, 1, 99, 99);

			// Theming runs last because ApplyTheme only recolours elements already added.
			c.ApplyTheme();
			
			return c;
		}
	}
}
