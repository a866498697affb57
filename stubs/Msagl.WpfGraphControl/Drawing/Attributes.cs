// Stands in for MSAGL's drawing attributes (Microsoft.Msagl.Drawing.AttributeBase, GraphAttr, NodeAttr, EdgeAttr): how
// the viewer draws a graph, a node and an edge.
using System.Collections.Generic;

namespace Microsoft.Msagl.Drawing
{
	public abstract class AttributeBase
	{
		readonly List<Style> _styles = new List<Style> ();

		/// <summary>The line colour.</summary>
		public Color Color { get; set; } = Color.Black;
		public double LineWidth { get; set; } = 1;
		public IEnumerable<Style> Styles => _styles;

		public void AddStyle (Style style)
		{
			if (!_styles.Contains (style)) _styles.Add (style);
		}
	}

	public class GraphAttr : AttributeBase
	{
		public Color BackgroundColor { get; set; } = Color.White;
		public LayerDirection LayerDirection { get; set; } = LayerDirection.TB;
		/// <summary>Room between nodes of one layer and between layers.</summary>
		public double NodeSeparation { get; set; } = 10;
		public double LayerSeparation { get; set; } = 30;
	}

	public class NodeAttr : AttributeBase
	{
		public Color FillColor { get; set; } = Color.White;
		/// <summary>Room between the label and the node's outline.</summary>
		public double LabelMargin { get; set; } = 1;
		/// <summary>Corner radii of the node's box.</summary>
		public double XRadius { get; set; } = 3;
		public double YRadius { get; set; } = 3;
	}

	public class EdgeAttr : AttributeBase
	{
		/// <summary>Whether an arrowhead is drawn at the edge's target.</summary>
		public bool ArrowAtTarget { get; set; } = true;
	}
}
