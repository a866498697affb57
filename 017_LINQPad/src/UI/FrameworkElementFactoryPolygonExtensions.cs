/*
 * Sets a Polygon's vertex list for factories typed exactly as Polygon; the drawn outline closes
 * from the last point back to the first.
 */
using System.Windows.Media;
using System.Windows.Shapes;

namespace LINQPad.UI;

static class FrameworkElementFactoryPolygonExtensions
{
    public static FrameworkElementFactory<Polygon> WithPoints(this FrameworkElementFactory<Polygon> factory, PointCollection points)
    {
        factory.AddSetter(Polygon.PointsProperty, points);
        return factory;
    }
}
