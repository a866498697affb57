/*
 * Chainable setters for TextBlock elements, each passing one TextBlock property and its value to
 * AddSetter and returning the same factory. TextBlock derives from FrameworkElement rather than
 * Control and declares its own Padding, Foreground and font properties. These methods mirror the
 * Control versions, and their TextBlock constraint makes overload resolution pick them for
 * TextBlock factories.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LINQPad.UI;

static class FrameworkElementFactoryTextBlockExtensions
{
    public static FrameworkElementFactory<T> WithPadding<T>(this FrameworkElementFactory<T> factory, Thickness padding)
        where T : TextBlock
    {
        factory.AddSetter(TextBlock.PaddingProperty, padding);
        return factory;
    }
    /// <summary>
    /// Takes values such as FontWeights.Bold or FontWeights.Normal.
    /// </summary>
    public static FrameworkElementFactory<T> WithFontWeight<T>(this FrameworkElementFactory<T> factory, FontWeight weight)
        where T : TextBlock
    {
        factory.AddSetter(TextBlock.FontWeightProperty, weight);
        return factory;
    }

    public static FrameworkElementFactory<T> WithFontStyle<T>(this FrameworkElementFactory<T> factory, FontStyle style)
        where T : TextBlock
    {
        factory.AddSetter(TextBlock.FontStyleProperty, style);
        return factory;
    }

    public static FrameworkElementFactory<T> WithForeground<T>(this FrameworkElementFactory<T> factory, Brush brush)
        where T : TextBlock
    {
        factory.AddSetter(TextBlock.ForegroundProperty, brush);
        return factory;
    }

    public static FrameworkElementFactory<T> WithFontSize<T>(this FrameworkElementFactory<T> factory, double size)
        where T : TextBlock
    {
        factory.AddSetter(TextBlock.FontSizeProperty, size);
        return factory;
    }

    /// <summary>
    /// TextWrapping.Wrap breaks long text onto further lines inside the available width; NoWrap,
    /// the default, keeps it on one line.
    /// </summary>
    public static FrameworkElementFactory<T> WithTextWrapping<T>(this FrameworkElementFactory<T> factory, TextWrapping wrapping)
        where T : TextBlock
    {
        factory.AddSetter(TextBlock.TextWrappingProperty, wrapping);
        return factory;
    }

    /// <summary>
    /// CharacterEllipsis or WordEllipsis cut text that overflows and end it with an ellipsis; None
    /// clips it.
    /// </summary>
    public static FrameworkElementFactory<T> WithTextTrimming<T>(this FrameworkElementFactory<T> factory, TextTrimming trimming)
        where T : TextBlock
    {
        factory.AddSetter(TextBlock.TextTrimmingProperty, trimming);
        return factory;
    }

    public static FrameworkElementFactory<T> WithText<T>(this FrameworkElementFactory<T> factory, string text)
        where T : TextBlock
    {
        factory.AddSetter(TextBlock.TextProperty, text);
        return factory;
    }

    public static FrameworkElementFactory<T> WithFontFamily<T>(this FrameworkElementFactory<T> factory, FontFamily family)
        where T : TextBlock
    {
        factory.AddSetter(TextBlock.FontFamilyProperty, family);
        return factory;
    }
}
