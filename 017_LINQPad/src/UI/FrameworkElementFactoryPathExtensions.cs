/*
 * Sets the Geometry a Path draws, for factories typed exactly as Path; its outline and fill come
 * from the Shape setters.
 */
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace LINQPad.UI;

static class FrameworkElementFactoryPathExtensions
{
    public static FrameworkElementFactory<Path> WithData(this FrameworkElementFactory<Path> factory, Geometry data)
    {
        factory.AddSetter(Path.DataProperty, data);
        return factory;
    }
}
