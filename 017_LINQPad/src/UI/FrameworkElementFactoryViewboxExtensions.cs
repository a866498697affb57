/*
 * Sets how a Viewbox scales its child: for example, Uniform keeps the aspect ratio and
 * UniformToFill fills the box and crops the overflow.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace LINQPad.UI;

static class FrameworkElementFactoryViewboxExtensions
{
    public static FrameworkElementFactory<T> WithStretch<T>(this FrameworkElementFactory<T> factory, Stretch stretch)
        where T : Viewbox
    {
        factory.AddSetter(Viewbox.StretchProperty, stretch);
        return factory;
    }
}
