/*
 * Fluent helpers that add drawings or transforms to groups and wrap a single drawing in a new
 * group carrying a scale or translate transform.
 */
using System.Windows.Media;

namespace LINQPad.UI;
using Drawing = System.Windows.Media.Drawing;

static class MediaExtensions
{
	public static DrawingGroup AddDrawings(this DrawingGroup group, params Drawing[] drawings)
	{
		// Null drawings are skipped, so optional parts can be passed without checks.
		foreach (var d in drawings)
			if (d != null)
				group.Children.Add(d);

		return group;
	}

	public static Transform AddTransforms(this TransformGroup group, params Transform[] transforms)
	{
		// Unlike AddDrawings, null transforms are not filtered out here.
		foreach (var t in transforms)
			group.Children.Add(t);

		return group;
	}

	public static DrawingGroup Scale(this Drawing drawing, double scaleX, double scaleY, double centerX = 0, double centerY = 0) =>
		new DrawingGroup { Transform = new ScaleTransform(scaleX, scaleY, centerX, centerY) }.AddDrawings(drawing);

	public static DrawingGroup Translate(this Drawing drawing, double offsetX, double offsetY) =>
		new DrawingGroup { Transform = new TranslateTransform(offsetX, offsetY) }.AddDrawings(drawing);
}
