/*
 * Builds a fixed-width settings window for the Anthropic AI provider. Its constructor stacks
 * inherited sections for instance, API key, models and bottom controls around a block of sign-up
 * and usage links.
 */
using LINQPad.Internal;
using LINQPad.UI;
using LINQPad.UI.AI;
using LINQPad.UI.Dialogs;
using System;
using System.Windows.Controls;
using System.Windows.Documents;

namespace LINQPad.UI.AI.ProvidersUI;

class AnthropicProviderWindow : ProviderWindow
{
	Label lblApiKey;
	TextBlock tbOpenAILinks;

	/// <summary>
	/// The same providerInfo goes to the base class and into the usage link's handler, which passes
	/// its known provider and this window to ShowActivityOnline.
	/// </summary>
	public AnthropicProviderWindow (AIProviderUIContext providerInfo) : base(providerInfo)
	{
		Title = "Configure Anthropic";
		// Height follows the content, and the window cannot be resized.
		SizeToContent = System.Windows.SizeToContent.Height;
		ResizeMode = System.Windows.ResizeMode.NoResize;

		// The ScrollViewer shows a vertical scrollbar only when the stacked sections outgrow the
		// window.
		Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto }.AddChildren(
			new StackPanel {
				Margin = StandardWindowContentMargin
			}.AddChildren(
				GetInstanceUI(),
				tbOpenAILinks = "".ToTextBlock (true, false, 1.5, false).AddChildren (
						ControlFactory.CreateHyperlink("Sign up / generate an API key", new Uri("https://console.anthropic.com/settings/keys")),
						new LineBreak(),
						ControlFactory.CreateHyperlink("Show account usage and fees", () => ProviderUIHelper.ShowActivityOnline(providerInfo.Provider.KnownProvider, this))
					).SetMargin (1, null, null, 10),
				ControlFactory.ContainerStack(
					lblApiKey = ControlFactory.InternalHeading("Anthropic API Key").AutoDescription(),
					GetApiKeyUI(),
					GetApiKeyNoteUI()),
				GetModelsUI(),
				GetBottomUI()
			)
		);
	}
}
