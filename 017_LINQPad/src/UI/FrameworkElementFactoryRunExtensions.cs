/*
 * This method is not generic, so it applies only to factories typed exactly as Run, and it sets
 * the run's Text.
 */
using System.Windows;
using System.Windows.Documents;

namespace LINQPad.UI;

static class FrameworkElementFactoryRunExtensions
{
    public static FrameworkElementFactory<Run> WithText(this FrameworkElementFactory<Run> factory, string text)
    {
        factory.AddSetter(Run.TextProperty, text);
        return factory;
    }
}
