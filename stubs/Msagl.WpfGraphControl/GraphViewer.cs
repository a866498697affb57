// Stands in for MSAGL's Microsoft.Msagl.WpfGraphControl.GraphViewer (not served): draws a Microsoft.Msagl.Drawing.Graph
// into a WPF panel. The layout comes from the served MSAGL engine (AutomaticGraphLayout: layered/Sugiyama layout with
// spline edge routing); nodes are drawn as rounded boxes with their labels, edges as their routed curves with an
// arrowhead. The view fits the graph into the panel; the wheel zooms at the pointer and a left-button drag pans.
// Moving nodes (layout editing) is not offered. It reports the object under the pointer and the mouse buttons.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Msagl.Core.Geometry;
using Microsoft.Msagl.Core.Geometry.Curves;
using Microsoft.Msagl.Core.Layout;
using Microsoft.Msagl.Layout.Layered;
using Microsoft.Msagl.Miscellaneous;
using Drawing = Microsoft.Msagl.Drawing;
using WpfPoint = System.Windows.Point;
using MsaglPoint = Microsoft.Msagl.Core.Geometry.Point;
using LineSegment = Microsoft.Msagl.Core.Geometry.Curves.LineSegment;

namespace Microsoft.Msagl.WpfGraphControl
{
	/// <summary>A node or edge as the viewer shows it.</summary>
	public interface IViewerObject
	{
		Drawing.DrawingObject DrawingObject { get; }
	}

	public class ObjectUnderMouseCursorChangedEventArgs : EventArgs
	{
		public ObjectUnderMouseCursorChangedEventArgs (IViewerObject oldObject, IViewerObject newObject)
		{
			OldObject = oldObject;
			NewObject = newObject;
		}

		public IViewerObject OldObject { get; }
		public IViewerObject NewObject { get; }
	}

	public class MsaglMouseEventArgs : EventArgs
	{
		public bool LeftButtonIsPressed { get; init; }
		public bool MiddleButtonIsPressed { get; init; }
		public bool RightButtonIsPressed { get; init; }
		/// <summary>The pointer's position in the viewer's panel.</summary>
		public double X { get; init; }
		public double Y { get; init; }
		public int Clicks { get; init; }
		public bool Handled { get; set; }
	}

	public class GraphViewer
	{
		const double Margin = 10, ArrowLength = 7, ArrowWidth = 3.5;

		sealed class ViewerObject : IViewerObject
		{
			public ViewerObject (Drawing.DrawingObject drawingObject) => DrawingObject = drawingObject;
			public Drawing.DrawingObject DrawingObject { get; }
		}

		readonly Canvas _canvas = new Canvas ();
		readonly MatrixTransform _transform = new MatrixTransform ();
		Panel _panel;
		Drawing.Graph _graph;
		IViewerObject _objectUnderMouseCursor;
		WpfPoint? _dragStart;
		Matrix _dragStartMatrix;
		bool _userMovedView;

		public event EventHandler<ObjectUnderMouseCursorChangedEventArgs> ObjectUnderMouseCursorChanged;
		public event EventHandler<MsaglMouseEventArgs> MouseDown;
		public event EventHandler<MsaglMouseEventArgs> MouseUp;
		public event EventHandler<MsaglMouseEventArgs> MouseMove;

		public GraphViewer ()
		{
			// The canvas keeps the panel's top-left corner as its origin; the transform places and scales the drawing.
			_canvas.RenderTransform = _transform;
			_canvas.HorizontalAlignment = HorizontalAlignment.Left;
			_canvas.VerticalAlignment = VerticalAlignment.Top;
		}

		/// <summary>Whether the user may move nodes; this stand-in never lets them (a drag pans the view).</summary>
		public bool LayoutEditingEnabled { get; set; }

		public IViewerObject ObjectUnderMouseCursor
		{
			get => _objectUnderMouseCursor;
			private set
			{
				if (ReferenceEquals (value, _objectUnderMouseCursor)) return;
				var old = _objectUnderMouseCursor;
				_objectUnderMouseCursor = value;
				ObjectUnderMouseCursorChanged?.Invoke (this, new ObjectUnderMouseCursorChangedEventArgs (old, value));
			}
		}

		public Drawing.Graph Graph
		{
			get => _graph;
			set
			{
				_graph = value;
				_userMovedView = false;
				Render ();
				FitToPanel ();
			}
		}

		/// <summary>Draws into the panel from now on and takes its mouse input.</summary>
		public void BindToPanel (Panel panel)
		{
			_panel = panel;
			panel.ClipToBounds = true;
			panel.Children.Add (_canvas);
			panel.SizeChanged += (sender, e) => { if (!_userMovedView) FitToPanel (); };
			panel.MouseWheel += OnMouseWheel;
			panel.MouseLeftButtonDown += (sender, e) => { _dragStart = e.GetPosition (panel); _dragStartMatrix = _transform.Matrix; panel.CaptureMouse (); };
			panel.MouseLeftButtonUp += (sender, e) => { _dragStart = null; panel.ReleaseMouseCapture (); };
			panel.MouseDown += (sender, e) => MouseDown?.Invoke (this, ToMsagl (e, e.ClickCount));
			panel.MouseUp += (sender, e) => MouseUp?.Invoke (this, ToMsagl (e, e.ClickCount));
			panel.MouseMove += OnMouseMove;
			panel.MouseLeave += (sender, e) => ObjectUnderMouseCursor = null;
		}

		MsaglMouseEventArgs ToMsagl (MouseEventArgs e, int clicks)
		{
			var p = e.GetPosition (_panel);
			return new MsaglMouseEventArgs
			{
				LeftButtonIsPressed = e.LeftButton == MouseButtonState.Pressed,
				MiddleButtonIsPressed = e.MiddleButton == MouseButtonState.Pressed,
				RightButtonIsPressed = e.RightButton == MouseButtonState.Pressed,
				X = p.X,
				Y = p.Y,
				Clicks = clicks
			};
		}

		void OnMouseMove (object sender, MouseEventArgs e)
		{
			if (_dragStart is WpfPoint start && e.LeftButton == MouseButtonState.Pressed)
			{
				var offset = e.GetPosition (_panel) - start;
				var m = _dragStartMatrix;
				m.Translate (offset.X, offset.Y);
				_transform.Matrix = m;
				_userMovedView |= offset.Length >= 5;
			}

			// The drawn element under the pointer carries its viewer object in its Tag.
			IViewerObject under = null;
			for (var d = e.OriginalSource as DependencyObject; d != null && d != _panel; d = VisualTreeHelper.GetParent (d))
				if (d is FrameworkElement { Tag: IViewerObject vo }) { under = vo; break; }
			ObjectUnderMouseCursor = under;

			MouseMove?.Invoke (this, ToMsagl (e, 0));
		}

		void OnMouseWheel (object sender, MouseWheelEventArgs e)
		{
			var p = e.GetPosition (_panel);
			double factor = Math.Pow (1.1, e.Delta / 120.0);
			var m = _transform.Matrix;
			m.ScaleAt (factor, factor, p.X, p.Y);
			_transform.Matrix = m;
			_userMovedView = true;
			e.Handled = true;
		}

		/// <summary>The canvas the graph is drawn on: a position on it is in the drawing's own coordinates.</summary>
		public Canvas GraphCanvas => _canvas;

		/// <summary>The scale at which the drawing is shown.</summary>
		public double ZoomFactor => _transform.Matrix.M11;

		/// <summary>Shows the drawing at the scale zoomFactor, keeping its point anchor (in the drawing's coordinates) where it is on screen.</summary>
		public void ZoomAbout (double zoomFactor, WpfPoint anchor)
		{
			if (zoomFactor <= 0) return;
			var m = _transform.Matrix;
			var fixedPoint = m.Transform (anchor);
			m.ScaleAt (zoomFactor / m.M11, zoomFactor / m.M11, fixedPoint.X, fixedPoint.Y);
			_transform.Matrix = m;
			_userMovedView = true;
		}

		/// <summary>Scales the drawing down (never up) to fit the panel and centres it.</summary>
		void FitToPanel ()
		{
			if (_panel == null) return;
			double w = _canvas.Width, h = _canvas.Height, pw = _panel.ActualWidth, ph = _panel.ActualHeight;
			if (double.IsNaN (w) || double.IsNaN (h) || w <= 0 || h <= 0 || pw <= 0 || ph <= 0)
			{
				_transform.Matrix = Matrix.Identity;
				return;
			}
			double scale = Math.Min (1, Math.Min (pw / w, ph / h));
			var m = Matrix.Identity;
			m.Scale (scale, scale);
			m.Translate ((pw - w * scale) / 2, (ph - h * scale) / 2);
			_transform.Matrix = m;
		}

		void Render ()
		{
			_canvas.Children.Clear ();
			ObjectUnderMouseCursor = null;
			_canvas.Width = _canvas.Height = 0;
			if (_panel != null)
				_panel.Background = _graph == null ? Brushes.Transparent : ToBrush (_graph.Attr.BackgroundColor);
			if (_graph == null || _graph.NodeCount == 0) return;

			// Nodes are measured as they will be drawn, and laid out at that size.
			var geometryGraph = new GeometryGraph ();
			var elements = new Dictionary<Drawing.Node, (FrameworkElement Element, Node Geometry)> ();
			foreach (var node in _graph.Nodes)
			{
				var element = CreateNodeElement (node);
				element.Measure (new Size (double.PositiveInfinity, double.PositiveInfinity));
				var size = element.DesiredSize;
				var geometryNode = new Node (CurveFactory.CreateRectangleWithRoundedCorners (
					Math.Max (size.Width, 1), Math.Max (size.Height, 1), node.Attr.XRadius, node.Attr.YRadius, new MsaglPoint ()), node);
				geometryGraph.Nodes.Add (geometryNode);
				elements [node] = (element, geometryNode);
			}

			var edges = new List<(Drawing.Edge Edge, Edge Geometry)> ();
			foreach (var edge in _graph.Edges)
			{
				var source = _graph.FindNode (edge.Source);
				var target = _graph.FindNode (edge.Target);
				if (source == null || target == null) continue;
				var geometryEdge = new Edge (elements [source].Geometry, elements [target].Geometry) { UserData = edge };
				geometryGraph.Edges.Add (geometryEdge);
				edges.Add ((edge, geometryEdge));
			}

			var settings = new SugiyamaLayoutSettings
			{
				NodeSeparation = _graph.Attr.NodeSeparation,
				LayerSeparation = _graph.Attr.LayerSeparation,
				Transformation = _graph.Attr.LayerDirection switch
				{
					Drawing.LayerDirection.LR => PlaneTransformation.Rotation (Math.PI / 2),
					Drawing.LayerDirection.BT => PlaneTransformation.Rotation (Math.PI),
					Drawing.LayerDirection.RL => PlaneTransformation.Rotation (-Math.PI / 2),
					_ => PlaneTransformation.UnitTransformation
				}
			};
			LayoutHelpers.CalculateLayout (geometryGraph, settings, null);

			// The engine's y axis points up, WPF's down.
			var box = geometryGraph.BoundingBox;
			WpfPoint ToWpf (MsaglPoint p) => new WpfPoint (p.X - box.Left + Margin, box.Top - p.Y + Margin);

			foreach (var (edge, geometryEdge) in edges)
				_canvas.Children.Add (CreateEdgeElement (edge, geometryEdge, ToWpf));

			foreach (var (element, geometryNode) in elements.Values)
			{
				var topLeft = ToWpf (new MsaglPoint (geometryNode.BoundingBox.Left, geometryNode.BoundingBox.Top));
				Canvas.SetLeft (element, topLeft.X);
				Canvas.SetTop (element, topLeft.Y);
				_canvas.Children.Add (element);
			}

			_canvas.Width = box.Width + 2 * Margin;
			_canvas.Height = box.Height + 2 * Margin;
		}

		static FrameworkElement CreateNodeElement (Drawing.Node node)
		{
			var attr = node.Attr;
			return new Border
			{
				Background = ToBrush (attr.FillColor),
				BorderBrush = ToBrush (attr.Color),
				BorderThickness = new Thickness (attr.LineWidth),
				CornerRadius = new CornerRadius (Math.Max (attr.XRadius, attr.YRadius)),
				Padding = new Thickness (attr.LabelMargin),
				Tag = new ViewerObject (node),
				Child = new TextBlock
				{
					Text = node.LabelText ?? "",
					Foreground = ToBrush (node.Label.FontColor),
					FontSize = node.Label.FontSize
				}
			};
		}

		static FrameworkElement CreateEdgeElement (Drawing.Edge edge, Edge geometryEdge, Func<MsaglPoint, WpfPoint> toWpf)
		{
			var curve = geometryEdge.Curve;
			var figure = new StreamGeometry ();
			WpfPoint end, beforeEnd;
			using (var context = figure.Open ())
			{
				if (curve == null)
				{
					// Not routed: a straight line between the centres.
					var start = toWpf (geometryEdge.Source.Center);
					end = toWpf (geometryEdge.Target.Center);
					beforeEnd = start;
					context.BeginFigure (start, false, false);
					context.LineTo (end, true, true);
				}
				else
				{
					context.BeginFigure (toWpf (curve.Start), false, false);
					AddCurve (context, curve, toWpf);
					end = toWpf (curve.End);
					var d = curve.Derivative (curve.ParEnd);
					beforeEnd = toWpf (curve.End - d);
				}
			}
			figure.Freeze ();

			var attr = edge.Attr;
			var brush = ToBrush (attr.Color);
			var grid = new Grid { Tag = new ViewerObject (edge) };
			var line = new Path { Data = figure, Stroke = brush, StrokeThickness = attr.LineWidth };
			if (attr.Styles.Contains (Drawing.Style.Dashed)) line.StrokeDashArray = new DoubleCollection { 4, 2 };
			if (attr.Styles.Contains (Drawing.Style.Dotted)) line.StrokeDashArray = new DoubleCollection { 1, 2 };
			if (attr.Styles.Contains (Drawing.Style.Rounded)) line.StrokeLineJoin = PenLineJoin.Round;
			grid.Children.Add (line);

			var direction = end - beforeEnd;
			if (attr.ArrowAtTarget && direction.Length > 0)
			{
				direction.Normalize ();
				var normal = new Vector (-direction.Y, direction.X);
				var baseCentre = end - direction * ArrowLength;
				grid.Children.Add (new Polygon
				{
					Points = { end, baseCentre + normal * ArrowWidth, baseCentre - normal * ArrowWidth },
					Fill = brush
				});
			}
			return grid;
		}

		/// <summary>Adds the curve's segments (lines and Béziers as they are; other curves as short lines).</summary>
		static void AddCurve (StreamGeometryContext context, ICurve curve, Func<MsaglPoint, WpfPoint> toWpf)
		{
			switch (curve)
			{
				case Curve composite:
					foreach (var segment in composite.Segments)
						AddCurve (context, segment, toWpf);
					break;
				case LineSegment line:
					context.LineTo (toWpf (line.End), true, true);
					break;
				case CubicBezierSegment bezier:
					context.BezierTo (toWpf (bezier.B (1)), toWpf (bezier.B (2)), toWpf (bezier.B (3)), true, true);
					break;
				default:
					const int steps = 16;
					for (int i = 1; i <= steps; i++)
						context.LineTo (toWpf (curve [curve.ParStart + (curve.ParEnd - curve.ParStart) * i / steps]), true, true);
					break;
			}
		}

		static Brush ToBrush (Drawing.Color c)
		{
			var brush = new SolidColorBrush (System.Windows.Media.Color.FromArgb (c.A, c.R, c.G, c.B));
			brush.Freeze ();
			return brush;
		}
	}
}
