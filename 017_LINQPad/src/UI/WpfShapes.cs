/*
 * Builds small WPF shapes from points in a unit square, with Stretch.Uniform so they grow to fill
 * their container. The triangle methods each pass three points to FilledPolygon, which applies the
 * fill, margin and stretch. Break and Cross build their shapes directly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Shapes = System.Windows.Shapes;

namespace LINQPad.UI;

static class WpfShapes
{
	// These are handy for shapes which can change size (like a tool window that can be resized vertically).
	// They also have the advantage of filling their parent container wherever possible (for instance, toolbars).
	// 0.7, 0.5ish can also be 0.65, 0.5 to bring the point more to the middle

	public static Shapes.Polygon RightTriangle(Brush fill, Thickness margin = default) =>
		FilledPolygon(fill, margin, new Point(0, 0), new Point(0.7, 0.5), new Point(0, 1));

	public static Shapes.Polygon LeftTriangle(Brush fill, Thickness margin = default) =>
		FilledPolygon(fill, margin, new Point(0.7, 0), new Point(0, 0.5), new Point(0.7, 1));

	/// <summary>
	/// The tip sits at (0.5, 0.7), so the shape keeps a 1 : 0.7 width-to-height ratio when Uniform
	/// stretch scales it.
	/// </summary>
	public static Shapes.Polygon DownTriangle(Brush fill, Thickness margin = default) =>
		FilledPolygon(fill, margin, new Point(0, 0), new Point(0.5, 0.7), new Point(1, 0));

	public static Shapes.Polygon UpTriangle(Brush fill, Thickness margin = default) =>
		FilledPolygon(fill, margin, new Point(0, 1), new Point(0.5, 0.3), new Point(1, 1));

	/// <summary>
	/// Draws two bars, each 3.5 wide, with a 3-unit gap between them, centred horizontally. No
	/// Height is set, so the bars take their height from the parent.
	/// </summary>
	public static Border Break(Brush fill) => new()
	{
		HorizontalAlignment = HorizontalAlignment.Center,
		Child = new StackPanel { Orientation = Orientation.Horizontal }
			.AddChildren(
				new Border { Background = fill, Width = 3.5, Margin = new Thickness(0, 0, 3, 0) },
				new Border { Background = fill, Width = 3.5 })
	};

	static Shapes.Polygon FilledPolygon(Brush fill, Thickness margin, params Point[] points) => new()
	{
		Stretch = Stretch.Uniform,
		Fill = fill,
		Margin = margin,
		Points = new PointCollection(points)
	};

	/// <summary>
	/// The brush is used as the Stroke rather than the Fill. The path draws the two diagonals of a
	/// unit square, which Uniform stretch then scales up to size.
	/// </summary>
	public static Shapes.Path Cross(Brush fill, int margin = 0) => new()
	{
		Margin = new Thickness(margin),
		Stretch = Stretch.Uniform,
		Stroke = fill,
		StrokeThickness = 1.5,
		VerticalAlignment = VerticalAlignment.Top,
		HorizontalAlignment = HorizontalAlignment.Left,
		Data = Geometry.Parse("M 0,0 L 1,1 M 1,0 L 0,1")
	};
}
