/*
 * Sets a StackPanel's Orientation, which stacks children vertically (the default) or side by side
 * when Horizontal.
 */
using System.Windows.Controls;

namespace LINQPad.UI;

static class FrameworkElementFactoryStackPanelExtensions
{
    public static FrameworkElementFactory<T> WithOrientation<T>(this FrameworkElementFactory<T> factory, Orientation orientation)
        where T : StackPanel
    {
        factory.AddSetter(StackPanel.OrientationProperty, orientation);
        return factory;
    }
}
