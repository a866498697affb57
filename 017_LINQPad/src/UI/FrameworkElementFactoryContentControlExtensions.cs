/*
 * Sets a ContentControl's Content. The value is an object, so it can be a string or another
 * element, and the control's template displays it.
 */
using System.Windows.Controls;

namespace LINQPad.UI;

static class FrameworkElementFactoryContentControlExtensions
{
    public static FrameworkElementFactory<T> WithContent<T>(this FrameworkElementFactory<T> factory, object content)
        where T : ContentControl
    {
        factory.AddSetter(ContentControl.ContentProperty, content);
        return factory;
    }
}
