/*
 * Chainable setters for any Shape: Stroke and StrokeThickness draw the outline, and Fill paints
 * the interior. Each is forwarded to AddSetter and returns the same factory.
 */
using System.Windows.Media;
using System.Windows.Shapes;

namespace LINQPad.UI;

static class FrameworkElementFactoryShapeExtensions
{
    public static FrameworkElementFactory<T> WithStroke<T>(this FrameworkElementFactory<T> factory, Brush brush)
        where T : Shape
    {
        factory.AddSetter(Shape.StrokeProperty, brush);
        return factory;
    }

    /// <summary>
    /// A thickness of 0 draws no outline even when a Stroke brush is set.
    /// </summary>
    public static FrameworkElementFactory<T> WithStrokeThickness<T>(this FrameworkElementFactory<T> factory, double thickness)
        where T : Shape
    {
        factory.AddSetter(Shape.StrokeThicknessProperty, thickness);
        return factory;
    }

    public static FrameworkElementFactory<T> WithFill<T>(this FrameworkElementFactory<T> factory, Brush brush)
        where T : Shape
    {
        factory.AddSetter(Shape.FillProperty, brush);
        return factory;
    }
}
