// Stands in for the WinForms chart control System.Windows.Forms.DataVisualization.Charting.Chart (with its
// PrintingManager), which no registry serves for net10.0. It holds the series, areas, legends and titles that the
// caller adds and paints them with GDI+, both in OnPaint and through Printing.PrintPaint: titles on top, a legend,
// and the first chart area with a value grid, category labels and the series as columns, bars (stacked or side by
// side), lines, splines, steps, areas, points or one pie. Every point is one category, at its X label; the
// secondary Y axis gets its own scale and, unless the bars lie horizontally, labels on the right.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
	public class Chart : Control
	{
		static readonly Color[] _defaultPalette =
		{
			Color.FromArgb (65, 140, 240), Color.FromArgb (252, 180, 65), Color.FromArgb (224, 64, 10), Color.FromArgb (5, 100, 146),
			Color.FromArgb (191, 191, 191), Color.FromArgb (26, 59, 105), Color.FromArgb (255, 227, 130), Color.FromArgb (18, 156, 221)
		};

		public Chart ()
		{
			SetStyle (ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
			BackColor = Color.White;
			Printing = new PrintingManager (this);
		}

		public Collection<Series> Series { get; } = new Collection<Series> ();
		public Collection<ChartArea> ChartAreas { get; } = new Collection<ChartArea> ();
		public Collection<Legend> Legends { get; } = new Collection<Legend> ();
		public Collection<Title> Titles { get; } = new Collection<Title> ();
		public Collection<Annotation> Annotations { get; } = new Collection<Annotation> ();

		/// <summary>With None, series take PaletteCustomColors in turn.</summary>
		public ChartColorPalette Palette { get; set; } = ChartColorPalette.BrightPastel;
		public Color[] PaletteCustomColors { get; set; } = new Color[0];
		public PrintingManager Printing { get; }

		protected override void OnPaint (PaintEventArgs e)
		{
			base.OnPaint (e);
			PaintChart (e.Graphics, ClientRectangle);
		}

		internal Color PaletteColor (int index)
		{
			var palette = Palette == ChartColorPalette.None && PaletteCustomColors.Length > 0 ? PaletteCustomColors : _defaultPalette;
			return palette[index % palette.Length];
		}

		Color SeriesColor (Series s) => s.Color.IsEmpty ? PaletteColor (Series.IndexOf (s)) : s.Color;

		internal void PaintChart (Graphics g, Rectangle bounds)
		{
			g.SmoothingMode = SmoothingMode.AntiAlias;
			using (var back = new SolidBrush (BackColor)) g.FillRectangle (back, bounds);

			var free = new RectangleF (bounds.X, bounds.Y, bounds.Width, bounds.Height);
			foreach (var title in Titles)
			{
				var size = g.MeasureString (title.Text, Font);
				using var brush = new SolidBrush (title.ForeColor);
				g.DrawString (title.Text, Font, brush, free.X + (free.Width - size.Width) / 2, free.Y + 2);
				free.Y += size.Height + 4;
				free.Height -= size.Height + 4;
			}

			if (Legends.Count > 0 && Series.Count > 0)
				free = PaintLegend (g, Legends[0], free);

			if (ChartAreas.Count == 0) return;
			var area = ChartAreas[0];
			var p = area.Position;
			var areaRect = p.Auto ? free : new RectangleF (bounds.X + bounds.Width * p.X / 100, bounds.Y + bounds.Height * p.Y / 100, bounds.Width * p.Width / 100, bounds.Height * p.Height / 100);

			var pie = Series.FirstOrDefault (s => s.ChartType == SeriesChartType.Pie);
			if (pie != null)
				PaintPie (g, pie, areaRect);
			else
				PaintArea (g, area, areaRect);
		}

		/// <summary>Draws one swatch and name per series along the docked edge and returns the space left.</summary>
		RectangleF PaintLegend (Graphics g, Legend legend, RectangleF free)
		{
			float lineHeight = Font.Height + 4, swatch = Font.Height;
			var widths = Series.Select (s => swatch + 6 + g.MeasureString (s.Name ?? "", Font).Width + 12).ToArray ();
			bool row = legend.Docking == Docking.Top || legend.Docking == Docking.Bottom;
			var size = row ? new SizeF (widths.Sum (), lineHeight) : new SizeF (widths.Max (), lineHeight * Series.Count);
			var box = legend.Docking switch
			{
				Docking.Top => new RectangleF (free.X + (free.Width - size.Width) / 2, free.Y, size.Width, size.Height),
				Docking.Bottom => new RectangleF (free.X + (free.Width - size.Width) / 2, free.Bottom - size.Height, size.Width, size.Height),
				Docking.Left => new RectangleF (free.X, free.Y + (free.Height - size.Height) / 2, size.Width, size.Height),
				_ => new RectangleF (free.Right - size.Width, free.Y + (free.Height - size.Height) / 2, size.Width, size.Height)
			};
			if (!legend.BackColor.IsEmpty)
				using (var back = new SolidBrush (legend.BackColor)) g.FillRectangle (back, box);

			float x = box.X, y = box.Y;
			using var text = new SolidBrush (legend.ForeColor);
			for (int i = 0; i < Series.Count; i++)
			{
				using (var brush = new SolidBrush (SeriesColor (Series[i])))
					g.FillRectangle (brush, x + 4, y + 2, swatch, swatch);
				g.DrawString (Series[i].Name ?? "", Font, text, x + swatch + 8, y + 2);
				if (row) x += widths[i]; else y += lineHeight;
			}

			return legend.Docking switch
			{
				Docking.Top => RectangleF.FromLTRB (free.Left, box.Bottom, free.Right, free.Bottom),
				Docking.Bottom => RectangleF.FromLTRB (free.Left, free.Top, free.Right, box.Top),
				Docking.Left => RectangleF.FromLTRB (box.Right, free.Top, free.Right, free.Bottom),
				_ => RectangleF.FromLTRB (free.Left, free.Top, box.Left, free.Bottom)
			};
		}

		/// <summary>One slice per point of the pie series, coloured from the palette, labelled with its X text.</summary>
		void PaintPie (Graphics g, Series pie, RectangleF rect)
		{
			float diameter = Math.Min (rect.Width, rect.Height) * 0.8f;
			if (diameter <= 0) return;
			var circle = new RectangleF (rect.X + (rect.Width - diameter) / 2, rect.Y + (rect.Height - diameter) / 2, diameter, diameter);
			var values = pie.Points.Select (pt => Math.Max (0, Value (pt))).ToArray ();
			double total = values.Sum ();
			if (total <= 0) return;

			float angle = -90;
			for (int i = 0; i < values.Length; i++)
			{
				float sweep = (float) (values[i] / total * 360);
				using (var brush = new SolidBrush (PaletteColor (i))) g.FillPie (brush, circle.X, circle.Y, circle.Width, circle.Height, angle, sweep);
				using (var pen = new Pen (BackColor)) g.DrawPie (pen, circle.X, circle.Y, circle.Width, circle.Height, angle, sweep);
				if (sweep > 0)
				{
					double mid = (angle + sweep / 2) * Math.PI / 180;
					var label = pie.Points[i].AxisLabel;
					var size = g.MeasureString (label, Font);
					using var text = new SolidBrush (pie.Points[i].LabelForeColor);
					g.DrawString (label, Font, text, circle.X + circle.Width / 2 + (float) Math.Cos (mid) * diameter * 0.35f - size.Width / 2,
						circle.Y + circle.Height / 2 + (float) Math.Sin (mid) * diameter * 0.35f - size.Height / 2);
				}
				angle += sweep;
			}
		}

		static double Value (DataPoint point) => point.YValues.Length > 0 ? point.YValues[0] : double.NaN;

		static bool IsStacked (SeriesChartType t) => t == SeriesChartType.StackedColumn || t == SeriesChartType.StackedBar || t == SeriesChartType.StackedArea;
		static bool IsBlock (SeriesChartType t) => t == SeriesChartType.Column || t == SeriesChartType.StackedColumn || t == SeriesChartType.Bar || t == SeriesChartType.StackedBar;
		static bool FromZero (SeriesChartType t) => IsBlock (t) || t == SeriesChartType.Area || t == SeriesChartType.SplineArea || t == SeriesChartType.StackedArea;

		/// <summary>
		/// For each series, the start and end value of each point: stacked series of one kind start where the
		/// previous one ended (positive and negative values stack apart), the others start at zero.
		/// </summary>
		Dictionary<Series, (double From, double To)[]> Extents (int count)
		{
			var result = new Dictionary<Series, (double, double)[]> ();
			var stacks = new Dictionary<(bool, AxisType, bool), double[]> ();
			foreach (var s in Series)
			{
				var ext = new (double, double)[count];
				for (int i = 0; i < count; i++)
				{
					double v = i < s.Points.Count ? Value (s.Points[i]) : double.NaN, from = 0;
					if (IsStacked (s.ChartType) && !double.IsNaN (v))
					{
						var key = (IsBlock (s.ChartType), s.YAxisType, v >= 0);
						if (!stacks.TryGetValue (key, out var sums)) stacks[key] = sums = new double[count];
						from = sums[i];
						sums[i] += v;
						v = sums[i];
					}
					ext[i] = (from, v);
				}
				result[s] = ext;
			}
			return result;
		}

		/// <summary>The axis range over the series on one Y axis, widened to whole label steps.</summary>
		static (double Min, double Max, double Step) Range (IEnumerable<Series> series, Dictionary<Series, (double From, double To)[]> extents)
		{
			double min = double.MaxValue, max = double.MinValue;
			foreach (var s in series)
				foreach (var (from, to) in extents[s])
				{
					if (double.IsNaN (to)) continue;
					if (FromZero (s.ChartType)) { min = Math.Min (min, from); max = Math.Max (max, from); }
					min = Math.Min (min, to);
					max = Math.Max (max, to);
				}
			if (min > max) { min = 0; max = 1; }
			if (min == max) { min -= 1; max += 1; }
			double raw = (max - min) / 5, magnitude = Math.Pow (10, Math.Floor (Math.Log10 (raw)));
			double step = new[] { 1, 2, 2.5, 5, 10 }.Select (m => m * magnitude).First (m => m >= raw);
			return (Math.Floor (min / step) * step, Math.Ceiling (max / step) * step, step);
		}

		void PaintArea (Graphics g, ChartArea area, RectangleF rect)
		{
			int count = Series.Count == 0 ? 0 : Series.Max (s => s.Points.Count);
			bool horizontal = Series.Any (s => s.ChartType == SeriesChartType.Bar || s.ChartType == SeriesChartType.StackedBar);
			var extents = Extents (count);
			var primary = Range (Series.Where (s => s.YAxisType == AxisType.Primary), extents);
			var secondarySeries = Series.Where (s => s.YAxisType == AxisType.Secondary).ToArray ();
			var secondary = secondarySeries.Length > 0 ? Range (secondarySeries, extents) : primary;
			bool showY2 = area.AxisY2.Enabled == AxisEnabled.True && !horizontal;

			string Label (double v) => v.ToString ("G6");
			var labels = Series.SelectMany (s => s.Points).Select (pt => pt.AxisLabel).Distinct ().ToArray ();
			float catLabelWidth = labels.Length == 0 ? 0 : labels.Max (l => g.MeasureString (l, Font).Width);
			float valueLabelWidth = Enumerable.Range (0, 6).Max (i => g.MeasureString (Label (primary.Min + i * primary.Step), Font).Width);
			float y2Width = showY2 ? Enumerable.Range (0, 6).Max (i => g.MeasureString (Label (secondary.Min + i * secondary.Step), Font).Width) + 6 : 10;
			float lineHeight = Font.Height + 4;

			var plot = horizontal
				? RectangleF.FromLTRB (rect.Left + Math.Min (catLabelWidth, rect.Width / 3) + 6, rect.Top + 10, rect.Right - 10, rect.Bottom - lineHeight)
				: RectangleF.FromLTRB (rect.Left + valueLabelWidth + 6, rect.Top + 10, rect.Right - y2Width, rect.Bottom - lineHeight);
			if (plot.Width <= 0 || plot.Height <= 0) return;

			if (!area.BackColor.IsEmpty)
				using (var back = new SolidBrush (area.BackColor)) g.FillRectangle (back, plot);

			float band = count == 0 ? 0 : (horizontal ? plot.Height : plot.Width) / count;
			// A point at category position c (0 … count) and value v, on the chosen Y axis.
			PointF At (double c, double v, bool onSecondary)
			{
				var r = onSecondary ? secondary : primary;
				float f = (float) ((v - r.Min) / (r.Max - r.Min));
				return horizontal ? new PointF (plot.Left + f * plot.Width, plot.Bottom - (float) c * band) : new PointF (plot.Left + (float) c * band, plot.Bottom - f * plot.Height);
			}

			using var labelBrush = new SolidBrush (area.AxisY.LabelStyle.ForeColor);
			using (var gridPen = new Pen (area.AxisY.MajorGrid.LineColor))
				for (double v = primary.Min; v <= primary.Max + primary.Step / 2; v += primary.Step)
				{
					PointF a = At (0, v, false), b = At (count == 0 ? 1 : count, v, false);
					g.DrawLine (gridPen, a, b);
					var size = g.MeasureString (Label (v), Font);
					g.DrawString (Label (v), Font, labelBrush, horizontal ? a.X - size.Width / 2 : a.X - size.Width - 4, horizontal ? plot.Bottom + 2 : a.Y - size.Height / 2);
				}
			if (showY2)
				using (var y2Brush = new SolidBrush (area.AxisY2.LabelStyle.ForeColor))
					for (double v = secondary.Min; v <= secondary.Max + secondary.Step / 2; v += secondary.Step)
						g.DrawString (Label (v), Font, y2Brush, plot.Right + 4, At (0, v, true).Y - Font.Height / 2f);

			// Category labels: every Interval-th one, or as many as fit side by side.
			int step = area.AxisX.Interval > 0 ? (int) Math.Max (1, area.AxisX.Interval)
				: band <= 0 ? 1 : (int) Math.Ceiling ((horizontal ? lineHeight : catLabelWidth + 6) / band);
			using (var catBrush = new SolidBrush (area.AxisX.LabelStyle.ForeColor))
				for (int i = 0; i < count; i += Math.Max (1, step))
				{
					var label = Series.Select (s => i < s.Points.Count ? s.Points[i].AxisLabel : null).FirstOrDefault (l => l != null) ?? "";
					var size = g.MeasureString (label, Font);
					var at = At (i + 0.5, primary.Min, false);
					if (horizontal) g.DrawString (label, Font, catBrush, new RectangleF (rect.Left, at.Y - size.Height / 2, plot.Left - rect.Left - 4, size.Height), new StringFormat { Alignment = StringAlignment.Far });
					else g.DrawString (label, Font, catBrush, at.X - size.Width / 2, plot.Bottom + 2);
				}

			var state = g.Save ();
			g.SetClip (plot);
			var slots = Series.Where (s => IsBlock (s.ChartType)).Select (s => IsStacked (s.ChartType) ? (object) s.YAxisType : s).Distinct ().ToList ();
			foreach (var s in Series)
			{
				var ext = extents[s];
				bool y2 = s.YAxisType == AxisType.Secondary;
				var color = SeriesColor (s);
				using var brush = new SolidBrush (color);
				using var pen = new Pen (color, Math.Max (1, s.BorderWidth));
				if (IsBlock (s.ChartType))
				{
					int slot = slots.IndexOf (IsStacked (s.ChartType) ? s.YAxisType : s);
					double width = 0.8 / slots.Count, c0 = 0.1 + slot * width;
					for (int i = 0; i < count; i++)
					{
						if (double.IsNaN (ext[i].To)) continue;
						PointF a = At (i + c0, ext[i].From, y2), b = At (i + c0 + width, ext[i].To, y2);
						g.FillRectangle (brush, RectangleF.FromLTRB (Math.Min (a.X, b.X), Math.Min (a.Y, b.Y), Math.Max (a.X, b.X), Math.Max (a.Y, b.Y)));
					}
				}
				else if (s.ChartType == SeriesChartType.Point)
				{
					float d = Math.Max (2, s.MarkerSize);
					using var fill = new SolidBrush (s.MarkerColor.IsEmpty ? color : s.MarkerColor);
					using var border = new Pen (s.MarkerBorderColor.IsEmpty ? color : s.MarkerBorderColor);
					for (int i = 0; i < count; i++)
					{
						if (double.IsNaN (ext[i].To)) continue;
						var at = At (i + 0.5, ext[i].To, y2);
						g.FillEllipse (fill, at.X - d / 2, at.Y - d / 2, d, d);
						g.DrawEllipse (border, at.X - d / 2, at.Y - d / 2, d, d);
					}
				}
				else
				{
					// Lines and areas: each run of points without gaps is one line, or one filled band down to
					// where the area starts.
					for (int i = 0; i < count; )
					{
						if (double.IsNaN (ext[i].To)) { i++; continue; }
						int start = i;
						while (i < count && !double.IsNaN (ext[i].To)) i++;
						var top = Enumerable.Range (start, i - start).Select (k => At (k + 0.5, ext[k].To, y2)).ToList ();
						if (s.ChartType == SeriesChartType.StepLine)
							top = top.SelectMany ((pt, k) => k == 0 ? new[] { pt } : new[] { new PointF (pt.X, top[k - 1].Y), pt }).ToList ();
						if (FromZero (s.ChartType))
						{
							var bottom = Enumerable.Range (start, i - start).Reverse ().Select (k => At (k + 0.5, ext[k].From, y2));
							g.FillPolygon (brush, top.Concat (bottom).ToArray ());
						}
						else if (top.Count > 1)
						{
							if (s.ChartType == SeriesChartType.Spline) g.DrawCurve (pen, top.ToArray ());
							else g.DrawLines (pen, top.ToArray ());
						}
						else
							g.FillEllipse (brush, top[0].X - pen.Width, top[0].Y - pen.Width, pen.Width * 2, pen.Width * 2);
					}
				}
			}
			g.Restore (state);

			using (var xPen = new Pen (area.AxisX.LineColor, area.AxisX.LineWidth))
				if (horizontal) g.DrawLine (xPen, plot.Left, plot.Top, plot.Left, plot.Bottom);
				else g.DrawLine (xPen, plot.Left, plot.Bottom, plot.Right, plot.Bottom);
			using (var yPen = new Pen (area.AxisY.LineColor, area.AxisY.LineWidth))
				if (horizontal) g.DrawLine (yPen, plot.Left, plot.Bottom, plot.Right, plot.Bottom);
				else g.DrawLine (yPen, plot.Left, plot.Top, plot.Left, plot.Bottom);
			if (showY2)
				using (var y2Pen = new Pen (area.AxisY2.LineColor, area.AxisY2.LineWidth))
					g.DrawLine (y2Pen, plot.Right, plot.Top, plot.Right, plot.Bottom);
		}
	}

	/// <summary>Prints the chart onto any Graphics, e.g. a bitmap's.</summary>
	public class PrintingManager
	{
		readonly Chart _chart;

		internal PrintingManager (Chart chart) => _chart = chart;

		/// <summary>Paints the whole chart into position on graphics.</summary>
		public void PrintPaint (Graphics graphics, Rectangle position) => _chart.PaintChart (graphics, position);
	}
}
