/*
 * Builds a non-resizable dialog for configuring an Azure OpenAI provider. It holds a help link,
 * then fields for resource, deployment and an optional API version, then an API key section, a
 * model chooser and the base window's bottom controls. The text boxes bind to AzureResource,
 * AzureDeployment and AzureApiVersion. Only the first two carry a NonEmptyString rule. The whole
 * layout is built in the constructor, after the base constructor has taken the provider context.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using static LINQPad.UI.BindingExtensions;
using static LINQPad.UI.ControlFactory;
using static LINQPad.UI.Dialogs.OptionsExtensions;

namespace LINQPad.UI.AI.ProvidersUI;

class AzureOpenAIProviderWindow : ProviderWindow
{
	Label lblApiKey;
	TextBlock tbOpenAILinks;
	TextBox txtAzureResource, txtAzureDeployment, txtAzureVersion;

	public AzureOpenAIProviderWindow (AIProviderUIContext providerInfo) : base (providerInfo)
	{
		Title = "Configure Azure OpenAI";
		// The height follows the content while the width stays fixed. Together with NoResize, the
		// user cannot change the window's size.
		SizeToContent = SizeToContent.Height;
		ResizeMode = ResizeMode.NoResize;

		// The automatic vertical scroll bar lets the content scroll if it is taller than the
		// window. In the grid, rows 1 and 3 are 3-pixel spacers. Labels sit in column 0, the text
		// boxes in column 1, and "(optional)" in column 2 beside the version box.
		Content = new ScrollViewer
		{
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
		}
		.AddChildren (
			new StackPanel
			{
				Margin = WindowEx.StandardWindowContentMargin
			}
			.AddChildren (
				GetInstanceUI (),
				tbOpenAILinks = "".ToTextBlock (true, false, 1.5, false).AddChildren (
					CreateHyperlink ("Help me create an Azure OpenAI resource and GPT deployment", new Uri ("https://learn.microsoft.com/en-us/azure/cognitive-services/openai/how-to/create-resource?pivots=web-portal"))
				).SetMargin (top:1, bottom: 10),

				ContainerStack (
					new Grid().AddColumnDefinitions (GridLength.Auto, new GridLength (200, GridUnitType.Star), GridLength.Auto)
						.AddRowDefinitions (GridLength.Auto, new GridLength (3), GridLength.Auto, new GridLength (3), GridLength.Auto)
						.AddChildren (
							new Label { Content = "Resource Name" },

							new Label { Content = "Deployment Name " }
								.SetRowColumn (2, 0),

							new Label { Content = "Version Override " }
								.SetRowColumn (4, 0),

							new Label { Content = "(optional)" }
								.SetRowColumn (4, 2),

							txtAzureResource = new TextBox().SetRowColumn (0, 1)
								.AddTextBinding ("AzureResource", true, b => b.NonEmptyString()),

							txtAzureDeployment = new TextBox().SetRowColumn (2, 1)
								.AddTextBinding ("AzureDeployment", true, b => b.NonEmptyString()),

							txtAzureVersion = new TextBox().SetRowColumn (4, 1)
								.AddTextBinding ("AzureApiVersion", true)
						)
				),

				ContainerStack (
					lblApiKey = InternalHeading ("API Key").AutoDescription (),
					GetApiKeyUI(),
					GetApiKeyNoteUI()
				),

				GetModelsUI ("Choose the model you deployed in the Azure Portal, so LINQPad knows what features it can use."),

				GetBottomUI()
			)
		);
	}
}
