/*
 * Chainable setters for a Border's outline brush and thickness, corner radius and background. Each
 * passes one Border property to AddSetter and returns the same factory. Border derives from
 * Decorator, not Control, so the generic constraint picks these methods rather than the Control
 * ones with the same names.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LINQPad.UI;

static class FrameworkElementFactoryBorderExtensions
{
    public static FrameworkElementFactory<T> WithBorderBrush<T>(this FrameworkElementFactory<T> factory, Brush brush)
        where T : Border
    {
        factory.AddSetter(Border.BorderBrushProperty, brush);
        return factory;
    }

    public static FrameworkElementFactory<T> WithBorderThickness<T>(this FrameworkElementFactory<T> factory, Thickness thickness)
        where T : Border
    {
        factory.AddSetter(Border.BorderThicknessProperty, thickness);
        return factory;
    }

    public static FrameworkElementFactory<T> WithCornerRadius<T>(this FrameworkElementFactory<T> factory, CornerRadius radius)
        where T : Border
    {
        factory.AddSetter(Border.CornerRadiusProperty, radius);
        return factory;
    }

    public static FrameworkElementFactory<T> WithBackground<T>(this FrameworkElementFactory<T> factory, Brush brush)
        where T : Border
    {
        factory.AddSetter(Border.BackgroundProperty, brush);
        return factory;
    }
}
