/*
 * Sets FontWeight and Foreground as declared on TextElement. This serves factories of flow-content
 * elements such as Run, which derive from TextElement rather than FrameworkElement. Each method
 * forwards to AddSetter and returns the same factory.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace LINQPad.UI;

static class FrameworkElementFactoryTextElementExtensions
{
    public static FrameworkElementFactory<T> WithFontWeight<T>(this FrameworkElementFactory<T> factory, FontWeight weight)
        where T : TextElement
    {
        factory.AddSetter(TextElement.FontWeightProperty, weight);
        return factory;
    }

    public static FrameworkElementFactory<T> WithForeground<T>(this FrameworkElementFactory<T> factory, Brush brush)
        where T : TextElement
    {
        factory.AddSetter(TextElement.ForegroundProperty, brush);
        return factory;
    }
}
