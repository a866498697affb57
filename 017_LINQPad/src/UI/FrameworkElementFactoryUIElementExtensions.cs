/*
 * Adds chainable Visibility and Effect setters for any factory whose element type derives from
 * UIElement, each forwarded to AddSetter and returning the same factory.
 */
using System.Windows;
using System.Windows.Media.Effects;

namespace LINQPad.UI;

static class FrameworkElementFactoryUIElementExtensions
{
    public static FrameworkElementFactory<T> WithVisibility<T>(this FrameworkElementFactory<T> factory, Visibility visibility)
        where T : UIElement
    {
        factory.AddSetter(UIElement.VisibilityProperty, visibility);
        return factory;
    }

    public static FrameworkElementFactory<T> WithEffect<T>(this FrameworkElementFactory<T> factory, Effect effect)
        where T : UIElement
    {
        factory.AddSetter(UIElement.EffectProperty, effect);
        return factory;
    }
}
