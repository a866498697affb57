// Stands in for Legend, Title and Annotation of the WinForms chart control
// (System.Windows.Forms.DataVisualization.Charting): the colours and place that Chart's painting reads.
using System.Drawing;

namespace System.Windows.Forms.DataVisualization.Charting
{
	/// <summary>A row of series names, each with its colour, along one edge of the chart.</summary>
	public class Legend
	{
		public Legend (string name) { Name = name; }

		public string Name { get; set; }
		public Docking Docking { get; set; } = Docking.Right;
		public Color BackColor { get; set; } = Color.Empty;
		public Color ForeColor { get; set; } = Color.Black;
		public Color TitleForeColor { get; set; } = Color.Black;
		public Color InterlacedRowsColor { get; set; } = Color.Empty;
	}

	/// <summary>A line of text above the chart areas.</summary>
	public class Title
	{
		public string Text { get; set; } = "";
		public Color ForeColor { get; set; } = Color.Black;
		public Color BackColor { get; set; } = Color.Empty;
	}

	/// <summary>A note placed over the chart; the stand-in keeps its colours only.</summary>
	public class Annotation
	{
		public Color ForeColor { get; set; } = Color.Black;
		public Color BackColor { get; set; } = Color.Empty;
		public Color LineColor { get; set; } = Color.Black;
	}
}
