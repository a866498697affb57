/*
 * The rest of PanelManager (see PanelManager.cs): the panels whose content is one of the WPF controls of
 * CheckForUpdates.Wpf.cs: a ScrollableStackContainer that stacks elements, and the read-only SimpleSyntaxEditor.
 */
using System.Windows;

namespace LINQPad.UI
{
	static partial class PanelManager
	{
		/// <summary>
		/// Adds the element to the stack of the open panel titled heading (opening one when there is none), so
		/// that successive elements appear one under another.
		/// </summary>
		public static OutputPanel StackWpfElement (UIElement element, string heading)
		{
			var panel = GetOutputPanels ().FirstOrDefault (p => p.Heading == heading && !p.IsClosed && p.GetWpfElement () is ScrollableStackContainer);
			if (panel != null)
			{
				((ScrollableStackContainer) panel.GetWpfElement ()).AddChild (element);
				return panel;
			}
			var container = new ScrollableStackContainer ();
			container.AddChild (element);
			return DisplayWpfElement (container, heading);
		}

		/// <summary>Shows the text, coloured as language, in a read-only editor panel.</summary>
		public static OutputPanel DisplaySyntaxColoredText (string text, SyntaxLanguageStyle language, string heading) =>
			DisplayWpfElement (new SimpleSyntaxEditor (new SyntaxColoredText (text, language), true), heading);

		public static Task<OutputPanel> DisplaySyntaxColoredTextAsync (SyntaxColoredText syntaxText, string heading) =>
			Task.FromResult (DisplayWpfElement (new SimpleSyntaxEditor (syntaxText, true), heading));
	}
}
