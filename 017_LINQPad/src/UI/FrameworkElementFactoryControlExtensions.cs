/*
 * Chainable setters for properties declared on Control, offered only for factories whose element
 * type derives from Control. Each one passes the property and value to AddSetter and returns the
 * same factory. The TextBlock and Border classes hold methods with the same names, but neither
 * type derives from Control, so the generic constraints decide which overload a call binds to.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LINQPad.UI;

static class FrameworkElementFactoryControlExtensions
{
    /// <summary>
    /// Padding is space inside the control's border, and it shows only if the control's template
    /// uses it.
    /// </summary>
    public static FrameworkElementFactory<T> WithPadding<T>(this FrameworkElementFactory<T> factory, Thickness padding)
        where T : Control
    {
        factory.AddSetter(Control.PaddingProperty, padding);
        return factory;
    }

    public static FrameworkElementFactory<T> WithBackground<T>(this FrameworkElementFactory<T> factory, Brush brush)
        where T : Control
    {
        factory.AddSetter(Control.BackgroundProperty, brush);
        return factory;
    }

    public static FrameworkElementFactory<T> WithForeground<T>(this FrameworkElementFactory<T> factory, Brush brush)
        where T : Control
    {
        factory.AddSetter(Control.ForegroundProperty, brush);
        return factory;
    }

    public static FrameworkElementFactory<T> WithBorderThickness<T>(this FrameworkElementFactory<T> factory, Thickness thickness)
        where T : Control
    {
        factory.AddSetter(Control.BorderThicknessProperty, thickness);
        return factory;
    }

    public static FrameworkElementFactory<T> WithFontStyle<T>(this FrameworkElementFactory<T> factory, FontStyle style)
        where T : Control
    {
        factory.AddSetter(Control.FontStyleProperty, style);
        return factory;
    }

    public static FrameworkElementFactory<T> WithFontFamily<T>(this FrameworkElementFactory<T> factory, FontFamily family)
        where T : Control
    {
        factory.AddSetter(Control.FontFamilyProperty, family);
        return factory;
    }

    /// <summary>
    /// FontSize is in device-independent units of 1/96 inch, not points.
    /// </summary>
    public static FrameworkElementFactory<T> WithFontSize<T>(this FrameworkElementFactory<T> factory, double size)
        where T : Control
    {
        factory.AddSetter(Control.FontSizeProperty, size);
        return factory;
    }
}
