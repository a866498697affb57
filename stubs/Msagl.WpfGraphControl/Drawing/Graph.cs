// Stands in for MSAGL's Microsoft.Msagl.Drawing graph model (DrawingObject, Label, Node, Edge, Graph; the Drawing
// assembly is not served): nodes with labels and attributes, edges between node ids, and the graph's own attributes.
// The GraphViewer lays it out and draws it.
using System.Collections.Generic;

namespace Microsoft.Msagl.Drawing
{
	public abstract class DrawingObject
	{
		/// <summary>The caller's object behind the drawing object.</summary>
		public object UserData { get; set; }
	}

	public class Label : DrawingObject
	{
		public string Text { get; set; }
		public Color FontColor { get; set; } = Color.Black;
		public double FontSize { get; set; } = 12;
	}

	public class Node : DrawingObject
	{
		public Node (string id)
		{
			Id = id;
			Label = new Label { Text = id };
		}

		public string Id { get; }
		public NodeAttr Attr { get; } = new NodeAttr ();
		public Label Label { get; }

		public string LabelText
		{
			get => Label.Text;
			set => Label.Text = value;
		}

		public override string ToString () => Id;
	}

	public class Edge : DrawingObject
	{
		public Edge (Node source, Node target)
		{
			SourceNode = source;
			TargetNode = target;
		}

		public Node SourceNode { get; }
		public Node TargetNode { get; }
		public string Source => SourceNode.Id;
		public string Target => TargetNode.Id;
		public EdgeAttr Attr { get; } = new EdgeAttr ();
	}

	public class Graph : DrawingObject
	{
		readonly Dictionary<string, Node> _nodes = new Dictionary<string, Node> ();
		readonly List<Node> _nodeOrder = new List<Node> ();
		readonly List<Edge> _edges = new List<Edge> ();

		public GraphAttr Attr { get; } = new GraphAttr ();
		public IEnumerable<Node> Nodes => _nodeOrder;
		public IEnumerable<Edge> Edges => _edges;
		public int NodeCount => _nodeOrder.Count;

		/// <summary>Adds the node, replacing a node of the same id.</summary>
		public void AddNode (Node node)
		{
			if (_nodes.TryGetValue (node.Id, out var old)) _nodeOrder.Remove (old);
			_nodes [node.Id] = node;
			_nodeOrder.Add (node);
		}

		/// <summary>Adds and returns the node of this id if there is none yet.</summary>
		public Node AddNode (string id)
		{
			var node = FindNode (id);
			if (node == null) AddNode (node = new Node (id));
			return node;
		}

		public Node FindNode (string id) => _nodes.TryGetValue (id, out var node) ? node : null;

		/// <summary>Adds an edge between the nodes of these ids, adding nodes that are not there yet.</summary>
		public Edge AddEdge (string source, string target)
		{
			var edge = new Edge (AddNode (source), AddNode (target));
			_edges.Add (edge);
			return edge;
		}
	}
}
