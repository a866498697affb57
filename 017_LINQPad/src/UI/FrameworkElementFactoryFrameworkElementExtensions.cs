/*
 * Each method hands one dependency property and a value to the factory's AddSetter and returns the
 * same factory instance, so a template reads as one chained expression such as
 * factory.WithMargin(m).WithWidth(120).WithGridRow(1). The T : FrameworkElement constraint offers
 * these methods only for factories whose element type derives from FrameworkElement. The Dock,
 * grid placement and span setters write attached properties that a parent DockPanel or Grid reads,
 * so they have no visible effect under any other kind of parent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LINQPad.UI;

static class FrameworkElementFactoryFrameworkElementExtensions
{
    /// <summary>
    /// The returned value is the factory that was passed in, not a new one, so setters added later
    /// in a chain land on the same factory.
    /// </summary>
    public static FrameworkElementFactory<T> WithContextMenu<T>(this FrameworkElementFactory<T> factory, ContextMenu menu)
        where T : FrameworkElement
    {
        factory.AddSetter(FrameworkElement.ContextMenuProperty, menu);
        
        return factory;
    }
    /// <summary>
    /// A Thickness can be uniform, as new Thickness(4), or give the four sides in left, top, right,
    /// bottom order.
    /// </summary>
    public static FrameworkElementFactory<T> WithMargin<T>(this FrameworkElementFactory<T> factory, Thickness margin)
        where T : FrameworkElement
    {
        factory.AddSetter(FrameworkElement.MarginProperty, margin);
        return factory;
    }
    /// <summary>
    /// Width and Height are in device-independent units; double.NaN, the default, means the size
    /// comes from layout.
    /// </summary>
    public static FrameworkElementFactory<T> WithWidth<T>(this FrameworkElementFactory<T> factory, double width)
        where T : FrameworkElement
    {
        factory.AddSetter(FrameworkElement.WidthProperty, width);
        return factory;
    }

    public static FrameworkElementFactory<T> WithHeight<T>(this FrameworkElementFactory<T> factory, double height)
        where T : FrameworkElement
    {
        factory.AddSetter(FrameworkElement.HeightProperty, height);
        return factory;
    }
    
    /// <summary>
    /// When a minimum is larger than the matching maximum, WPF lets the minimum win, so MinHeight
    /// 50 with MaxHeight 30 yields 50.
    /// </summary>
    public static FrameworkElementFactory<T> WithMinHeight<T>(this FrameworkElementFactory<T> factory, double minHeight)
        where T : FrameworkElement
    {
        factory.AddSetter(FrameworkElement.MinHeightProperty, minHeight);
        return factory;
    }

    public static FrameworkElementFactory<T> WithMaxHeight<T>(this FrameworkElementFactory<T> factory, double maxHeight)
        where T : FrameworkElement
    {
        factory.AddSetter(FrameworkElement.MaxHeightProperty, maxHeight);
        return factory;
    }
    
    public static FrameworkElementFactory<T> WithMaxWidth<T>(this FrameworkElementFactory<T> factory, double maxWidth)
        where T : FrameworkElement
    {
        factory.AddSetter(FrameworkElement.MaxWidthProperty, maxWidth);
        return factory;
    }

    public static FrameworkElementFactory<T> WithVerticalAlignment<T>(this FrameworkElementFactory<T> factory, VerticalAlignment alignment)
        where T : FrameworkElement
    {
        factory.AddSetter(FrameworkElement.VerticalAlignmentProperty, alignment);
        return factory;
    }

    public static FrameworkElementFactory<T> WithHorizontalAlignment<T>(this FrameworkElementFactory<T> factory, HorizontalAlignment alignment)
        where T : FrameworkElement
    {
        factory.AddSetter(FrameworkElement.HorizontalAlignmentProperty, alignment);
        return factory;
    }

    public static FrameworkElementFactory<T> WithName<T>(this FrameworkElementFactory<T> factory, string name)
        where T : FrameworkElement
    {
        factory.AddSetter(FrameworkElement.NameProperty, name);
        return factory;
    }


    /// <summary>
    /// The parameter is object because a tooltip may be plain text or any content, including a
    /// ToolTip control.
    /// </summary>
    public static FrameworkElementFactory<T> WithToolTip<T>(this FrameworkElementFactory<T> factory, object toolTip)
        where T : FrameworkElement
    {
        factory.AddSetter(FrameworkElement.ToolTipProperty, toolTip);
        return factory;
    }

    /// <summary>
    /// A parent DockPanel reads this only from its direct children, and with LastChildFill on it
    /// ignores the value on the last child.
    /// </summary>
    public static FrameworkElementFactory<T> WithDock<T>(this FrameworkElementFactory<T> factory, Dock dock)
        where T : FrameworkElement
    {
        factory.AddSetter(DockPanel.DockProperty, dock);
        return factory;
    }

    /// <summary>
    /// The column index is zero-based and is read by a parent Grid. This lets a template place its
    /// element without calling Grid.SetColumn on an instance.
    /// </summary>
    public static FrameworkElementFactory<T> WithGridColumn<T>(this FrameworkElementFactory<T> factory, int column)
        where T : FrameworkElement
    {
        factory.AddSetter(Grid.ColumnProperty, column);
        return factory;
    }

    public static FrameworkElementFactory<T> WithGridRow<T>(this FrameworkElementFactory<T> factory, int row)
        where T : FrameworkElement
    {
        factory.AddSetter(Grid.RowProperty, row);
        return factory;
    }

    /// <summary>
    /// A span counts cells from the element's own row, so row 1 with span 2 covers rows 1 and 2.
    /// </summary>
    public static FrameworkElementFactory<T> WithGridRowSpan<T>(this FrameworkElementFactory<T> factory, int rowSpan)
        where T : FrameworkElement
    {
        factory.AddSetter(Grid.RowSpanProperty, rowSpan);
        return factory;
    }

    /// <summary>
    /// This controls how Tab moves among this element's children; for example,
    /// KeyboardNavigationMode.Cycle wraps from the last focusable child back to the first.
    /// </summary>
    public static FrameworkElementFactory<T> WithTabNavigation<T>(this FrameworkElementFactory<T> factory, KeyboardNavigationMode mode)
        where T : FrameworkElement
    {
        factory.AddSetter(KeyboardNavigation.TabNavigationProperty, mode);
        return factory;
    }

    public static FrameworkElementFactory<T> WithMinWidth<T>(this FrameworkElementFactory<T> factory, double minWidth)
        where T : FrameworkElement
    {
        factory.AddSetter(FrameworkElement.MinWidthProperty, minWidth);
        return factory;
    }

    public static FrameworkElementFactory<T> WithGridColumnSpan<T>(this FrameworkElementFactory<T> factory, int columnSpan)
        where T : FrameworkElement
    {
        factory.AddSetter(Grid.ColumnSpanProperty, columnSpan);
        return factory;
    }
}
