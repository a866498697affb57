// Stands in for the enums of the WinForms chart control (System.Windows.Forms.DataVisualization.Charting):
// the members that the program's charts name or parse from Util.SeriesType by name.
namespace System.Windows.Forms.DataVisualization.Charting
{
	public enum SeriesChartType
	{
		Point, Line, Spline, StepLine, Bar, StackedBar, Column, StackedColumn, Area, SplineArea, StackedArea, Pie
	}

	public enum AxisType { Primary, Secondary }

	public enum AxisEnabled { Auto, True, False }

	public enum Docking { Top, Right, Bottom, Left }

	/// <summary>None means the series colours come from Chart.PaletteCustomColors.</summary>
	public enum ChartColorPalette { None, BrightPastel }
}
