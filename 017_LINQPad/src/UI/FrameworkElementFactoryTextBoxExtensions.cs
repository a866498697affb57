/*
 * Sets HorizontalContentAlignment, declared on Control, for TextBox factories; it positions the
 * text content area inside the box.
 */
using System.Windows;
using System.Windows.Controls;

namespace LINQPad.UI;

static class FrameworkElementFactoryTextBoxExtensions
{
    public static FrameworkElementFactory<T> WithHorizontalContentAlignment<T>(this FrameworkElementFactory<T> factory, HorizontalAlignment alignment)
        where T : TextBox
    {
        factory.AddSetter(Control.HorizontalContentAlignmentProperty, alignment);
        return factory;
    }
}
