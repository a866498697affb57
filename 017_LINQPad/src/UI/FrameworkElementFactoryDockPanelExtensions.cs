/*
 * Sets LastChildFill on a DockPanel; when it is true, the last child fills the space the other
 * docked children leave, whatever its own Dock value.
 */
using System.Windows.Controls;

namespace LINQPad.UI;

static class FrameworkElementFactoryDockPanelExtensions
{
    public static FrameworkElementFactory<T> WithLastChildFill<T>(this FrameworkElementFactory<T> factory, bool value)
        where T : DockPanel
    {
        factory.AddSetter(DockPanel.LastChildFillProperty, value);
        return factory;
    }
}
