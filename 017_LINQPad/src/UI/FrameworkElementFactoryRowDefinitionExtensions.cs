/*
 * Sets a row definition's Height, for example GridLength.Auto, new GridLength(30) in pixels, or
 * new GridLength(2, GridUnitType.Star) for a double star share.
 */
using System.Windows;
using System.Windows.Controls;

namespace LINQPad.UI;

static class FrameworkElementFactoryRowDefinitionExtensions
{
    public static FrameworkElementFactory<T> WithHeight<T>(this FrameworkElementFactory<T> factory, GridLength height)
        where T : RowDefinition
    {
        factory.AddSetter(RowDefinition.HeightProperty, height);
        return factory;
    }
}
