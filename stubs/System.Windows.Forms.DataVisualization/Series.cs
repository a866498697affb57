// Stands in for Series, DataPoint and DataPointCollection of the WinForms chart control
// (System.Windows.Forms.DataVisualization.Charting): a named list of points with a chart type and the drawing
// settings the program sets. DataBindXY turns the caller's X values into point labels and its Y values into numbers.
using System.Collections;
using System.Collections.ObjectModel;
using System.Drawing;

namespace System.Windows.Forms.DataVisualization.Charting
{
	public class Series
	{
		public string Name { get; set; }
		public SeriesChartType ChartType { get; set; } = SeriesChartType.Column;
		public AxisType YAxisType { get; set; } = AxisType.Primary;
		public DataPointCollection Points { get; } = new DataPointCollection ();

		/// <summary>Empty means a colour from the chart's palette.</summary>
		public Color Color { get; set; } = Color.Empty;
		public int BorderWidth { get; set; } = 1;
		public int MarkerSize { get; set; } = 5;
		public Color MarkerColor { get; set; } = Color.Empty;
		public Color MarkerBorderColor { get; set; } = Color.Empty;
		public Color LabelForeColor { get; set; } = Color.Black;
		public string ToolTip { get; set; } = "";
		public string CustomProperties { get; set; } = "";

		public override string ToString () => "Series-" + Name;
	}

	public class DataPoint
	{
		public double XValue { get; set; }
		public double[] YValues { get; set; } = new double[1];
		/// <summary>The X value's text, shown under the point's category.</summary>
		public string AxisLabel { get; set; } = "";
		public Color LabelForeColor { get; set; } = Color.Black;
	}

	public class DataPointCollection : Collection<DataPoint>
	{
		/// <summary>
		/// Replaces the points with one per X value: the X value's text becomes the label, the point's X its position
		/// (1, 2, 3 …), and each Y sequence gives one Y value (null or non-numeric values become NaN).
		/// </summary>
		public void DataBindXY (IEnumerable xValue, params IEnumerable[] yValues)
		{
			Clear ();
			var xs = new ArrayList ();
			foreach (var x in xValue) xs.Add (x);
			var ys = Array.ConvertAll (yValues, y => y.GetEnumerator ());
			for (int i = 0; i < xs.Count; i++)
			{
				var values = new double[ys.Length];
				for (int j = 0; j < ys.Length; j++)
					values[j] = ys[j].MoveNext () ? ToDouble (ys[j].Current) : double.NaN;
				Add (new DataPoint { XValue = i + 1, YValues = values, AxisLabel = Convert.ToString (xs[i]) ?? "" });
			}
		}

		static double ToDouble (object value)
		{
			if (value is IConvertible c && !(value is string))
				try { return value is DateTime d ? d.ToOADate () : c.ToDouble (null); }
				catch (InvalidCastException) { }
			return double.NaN;
		}
	}
}
