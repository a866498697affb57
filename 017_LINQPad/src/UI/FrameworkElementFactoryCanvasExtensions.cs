/*
 * Background and Cursor setters for Canvas factories. A Canvas with a null background gets no
 * mouse input over its empty areas, so even a transparent brush makes the cursor show there.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LINQPad.UI;

static class FrameworkElementFactoryCanvasExtensions
{
    public static FrameworkElementFactory<T> WithBackground<T>(this FrameworkElementFactory<T> factory, Brush brush)
        where T : Canvas
    {
        factory.AddSetter(Panel.BackgroundProperty, brush);
        return factory;
    }

    public static FrameworkElementFactory<T> WithCursor<T>(this FrameworkElementFactory<T> factory, Cursor cursor)
        where T : Canvas
    {
        factory.AddSetter(FrameworkElement.CursorProperty, cursor);
        return factory;
    }
}
