/*
 * The host's output panels, in the smallest form that the syntax visualizer needs (the panels themselves are
 * written with RuntimeUIServices): a WPF element is shown in a window of its own, titled with the heading.
 */
using System.Windows;

namespace LINQPad.UI
{
	static partial class PanelManager
	{
		public static void DisplayWpfElement (UIElement element, string heading)
			=> new Window { Title = heading, Content = element, Width = 1000, Height = 650 }.Show ();
	}
}
