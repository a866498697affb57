/*
 * Source is the image to draw. Stretch sets how it scales into the element's box: Uniform, the
 * default, keeps the aspect ratio, and Fill distorts the image to fit.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace LINQPad.UI;

static class FrameworkElementFactoryImageExtensions
{
    public static FrameworkElementFactory<T> WithStretch<T>(this FrameworkElementFactory<T> factory, Stretch stretch)
        where T : Image
    {
        factory.AddSetter(Image.StretchProperty, stretch);
        return factory;
    }

    public static FrameworkElementFactory<T> WithSource<T>(this FrameworkElementFactory<T> factory, ImageSource source)
        where T : Image
    {
        factory.AddSetter(Image.SourceProperty, source);
        return factory;
    }
}
