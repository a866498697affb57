// Stands in for ChartArea, Axis and the axis parts (Grid, TickMark, LabelStyle, Cursor) and ElementPosition of the
// WinForms chart control (System.Windows.Forms.DataVisualization.Charting): the plot area's settings, which
// Chart's painting reads.
using System.Drawing;

namespace System.Windows.Forms.DataVisualization.Charting
{
	public class ChartArea
	{
		public Axis AxisX { get; } = new Axis ();
		public Axis AxisY { get; } = new Axis ();
		/// <summary>The secondary Y axis, on the right; shown only when enabled.</summary>
		public Axis AxisY2 { get; } = new Axis { Enabled = AxisEnabled.False };

		/// <summary>Where the area sits, in percent of the chart; an Auto position leaves room for the legends.</summary>
		public ElementPosition Position { get; set; } = new ElementPosition ();

		public Color BackColor { get; set; } = Color.Empty;
		public Color BackSecondaryColor { get; set; } = Color.Empty;
		public Color BorderColor { get; set; } = Color.Black;
		public Cursor CursorX { get; } = new Cursor ();
		public Cursor CursorY { get; } = new Cursor ();
	}

	public class Axis
	{
		/// <summary>Label step in points; 0 lets the chart choose.</summary>
		public double Interval { get; set; }
		public AxisEnabled Enabled { get; set; } = AxisEnabled.Auto;
		public int LineWidth { get; set; } = 1;
		public Color LineColor { get; set; } = Color.Black;
		public Color TitleForeColor { get; set; } = Color.Black;
		public Grid MajorGrid { get; } = new Grid { LineColor = Color.Black };
		public Grid MinorGrid { get; } = new Grid ();
		public TickMark MajorTickMark { get; } = new TickMark ();
		public LabelStyle LabelStyle { get; } = new LabelStyle ();
	}

	public class Grid
	{
		public Color LineColor { get; set; } = Color.Gray;
	}

	public class TickMark
	{
		public Color LineColor { get; set; } = Color.Black;
	}

	public class LabelStyle
	{
		public Color ForeColor { get; set; } = Color.Black;
	}

	/// <summary>The user's cursor and range selection on an axis.</summary>
	public class Cursor
	{
		public Color LineColor { get; set; } = Color.Red;
		public Color SelectionColor { get; set; } = Color.LightGray;
	}

	public class ElementPosition
	{
		public ElementPosition () { }

		public ElementPosition (float x, float y, float width, float height)
		{
			X = x; Y = y; Width = width; Height = height;
			Auto = false;
		}

		public bool Auto { get; private set; } = true;
		public float X { get; }
		public float Y { get; }
		public float Width { get; }
		public float Height { get; }
	}
}
