/*
 * A chart control whose colours follow the current light or dark theme. The constructor switches
 * to custom palette colours and subscribes to theme changes. ApplyTheme runs once after the chart
 * is built and again after each change: it sets the palette and recolours every title, area,
 * legend, series, point and annotation present at that moment. Elements added later keep their
 * colours until the next call.
 */
using System.Drawing;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Forms.DataVisualization.Charting;
using System.Linq;
using LINQPad.UI;
using System;
using System.Threading.Tasks;
using System.Security.Policy;
using LINQPad.ExecutionModel;
using Color = System.Drawing.Color;

namespace LINQPad
{
	internal class CustomChart : Chart
	{
		public CustomChart()
		{
			// With no built-in palette, series colours come from the PaletteCustomColors that
			// ApplyTheme sets.
			this.Palette = System.Windows.Forms.DataVisualization.Charting.ChartColorPalette.None;
			PanelManager.InitQuanenia();
			LINQPad.ExecutionModel.Server.ThemeChangedWeak += async (s, e) => // need Weak to ensure chart gets GC'ed
			{
				// After a 100 ms pause the theme is reapplied only to undisposed charts that have
				// a parent, so unparented charts, such as those ToBitmap prints, are left alone.
				await Task.Delay(100);
				if (!this.IsDisposed && this.Parent != null) ApplyTheme();
			};
		}

		/// <summary>
		/// Thirteen series colours, each given alpha 200 so overlapping series stay partly visible.
		/// </summary>
		static readonly Color[] _chartColors =
		(
			from c in new[]
			{
				Color.FromArgb (120, 180, 230),
				Color.FromArgb (190, 100, 200),
				Color.MediumSeaGreen,
				Color.LightCoral,

				Color.FromArgb (30, 110, 220),
				Color.Orange,
				Color.MediumSlateBlue,
				Color.LightGreen,

				Color.Gray,
				Color.Firebrick,
				Color.Linen,
				Color.FromArgb (20, 50, 200),
				Color.FromArgb (130, 110, 20)
			}
			select Color.FromArgb (200, c)
		).Skip(0).ToArray();

		static readonly Color[] _chartColorsDark = _chartColors;

		public void ApplyTheme()
		{
			BackColor = ThemerX.Window.ToDrawingColor();
			
			var standardColor = ThemerX.WindowText.ToDrawingColor();

			// Both arrays are the same object, so series colours match in both themes.
			this.PaletteCustomColors = ThemerX.IsDark ? _chartColorsDark : _chartColors;

			foreach (var title in Titles)
			{
				title.ForeColor = standardColor;
				title.BackColor = this.BackColor;
			}

			foreach (var area in ChartAreas)
			{
				var grid = area.AxisX.MajorGrid;
				// Major grid lines of all three axes share one colour, muted against the theme
				// background.
				area.AxisY.MajorGrid.LineColor = area.AxisY2.MajorGrid.LineColor = grid.LineColor = ThemerX.IsDark ? Color.FromArgb (100, 110, 120) : Color.FromArgb (200, 210, 220);
													
				area.BackColor = BackColor;
				area.BackSecondaryColor = ThemerX.IsDark ? Color.FromArgb (45, 45, 45) : Color.FromArgb (240, 240, 240);

				area.AxisX.LabelStyle.ForeColor = area.AxisY.LabelStyle.ForeColor = area.AxisY2.LabelStyle.ForeColor = standardColor;
				area.AxisX.LineColor = area.AxisY.LineColor = area.AxisY2.LineColor = standardColor;
				area.AxisX.MajorTickMark.LineColor = area.AxisY.MajorTickMark.LineColor = area.AxisY2.MajorTickMark.LineColor = standardColor;
				area.AxisX.TitleForeColor = area.AxisY.TitleForeColor = area.AxisY2.TitleForeColor = standardColor;

				// minor grid: dimmer but still distinct from background
				grid = area.AxisX.MinorGrid;
				area.AxisY.MinorGrid.LineColor = area.AxisY2.MinorGrid.LineColor = grid.LineColor = ThemerX.IsDark ? Color.FromArgb (70, 80, 90) : Color.FromArgb (220, 230, 240);
				
				area.BorderColor = standardColor;
				area.CursorX.LineColor = area.CursorY.LineColor = standardColor;

				// Alpha 80 keeps the cursor selection translucent over the plotted data.
				var selColor = ThemerX.IsDark ? Color.FromArgb (80, 100, 120, 120) : Color.FromArgb (80, 100, 150, 150);
				
				area.CursorX.SelectionColor = area.CursorY.SelectionColor = selColor;
			}

			foreach (var l in Legends)
			{
				l.BackColor = BackColor;
				l.ForeColor = l.TitleForeColor = standardColor;
				l.InterlacedRowsColor = ThemerX.IsDark ? Color.FromArgb (40, 40, 40) : Color.FromArgb (245, 245, 245);
			}

			foreach (var s in Series)
			{
				// Markers and labels use the text colour, so they contrast with the background in
				// either theme.
				s.LabelForeColor = s.MarkerColor = s.MarkerBorderColor = standardColor;

				foreach (var p in s.Points)
					p.LabelForeColor = standardColor;
			}

			foreach (var a in Annotations)
			{
				a.ForeColor = standardColor;
				a.BackColor = BackColor;
				a.LineColor = standardColor;
			}
		}
	}
}
