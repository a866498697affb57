/*
 * Width takes a GridLength: Auto, pixels or a star share. SharedSizeGroup makes columns with the
 * same group name size together across grids inside a Grid.IsSharedSizeScope container.
 */
using System.Windows;
using System.Windows.Controls;

namespace LINQPad.UI;

static class FrameworkElementFactoryColumnDefinitionExtensions
{
    public static FrameworkElementFactory<T> WithWidth<T>(this FrameworkElementFactory<T> factory, GridLength width)
        where T : ColumnDefinition
    {
        factory.AddSetter(ColumnDefinition.WidthProperty, width);
        return factory;
    }

    public static FrameworkElementFactory<T> WithSharedSizeGroup<T>(this FrameworkElementFactory<T> factory, string group)
        where T : ColumnDefinition
    {
        factory.AddSetter(DefinitionBase.SharedSizeGroupProperty, group);
        return factory;
    }
}
