/*
 * Builds a non-resizable, height-fitted dialog for configuring a custom AI provider. The
 * constructor nests one layout expression inside a scroll viewer: base-class instance, models and
 * bottom sections surround an endpoint and protocol row and a grid of header fields, each text box
 * bound by property name to the context passed in. The API key editor and the hint are attached
 * only after that expression finishes, because they need controls it creates.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using LINQPad.UI.Dialogs;
using static LINQPad.AI.AIKnownProvider;
using Control = System.Windows.Controls.Control;
using HintProperties = QuaneniaSoftware.Windows.Controls.HintProperties;

#nullable disable

namespace LINQPad.UI.AI.ProvidersUI;

class CustomAIProviderWindow : ProviderWindow
{
	Label lblApiKey;
	TextBlock tbOpenAILinks;
	/// <summary>
	/// Kept as a field so the hint can be set on it once the layout tree exists.
	/// </summary>
	TextBox txtAuthHeader;

	public CustomAIProviderWindow(AIProviderUIContext provider) : base(provider)
	{
		Title = "Configure " + provider.Provider.KnownProvider.Name;
		SizeToContent = SizeToContent.Height;
		ResizeMode = ResizeMode.NoResize;
		// Declared outside the expression so they can be captured inside it and used again after
		// it.
		Border apiKeyHost;
		Grid grdConfig;
		// The Protocol label and combo box are visible only when the known provider is
		// CustomOpenAI, and the combo shows "ChatCompletions" when the bound Protocol is null. In
		// the config grid, the auth header sits at row 0, the auth value at row 2, the note at row
		// 4 and additional headers at row 6; rows 1 and 5 are 5-pixel spacers and row 3 has zero
		// height.
		Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto }.AddChildren(
			new StackPanel { Margin = WindowEx.StandardWindowContentMargin }
			.AddChildren(
				GetInstanceUI(),
				new Grid()
				.AddRowDefinitions(2, true)
				.AddColumnDefinitions(new[] { new GridLength(1000, GridUnitType.Star), GridLength.Auto })
				.SetMargin(null, null, null, 12)
				.AddChildren(
					new Label { Content = "Custom Endpoint", Padding = new Thickness() }
						.SetMargin(1, null, null, 4),
					new TextBox()
						.AddTextBinding("CustomEndpoint", true, o => o.NonEmptyString(false))
						.SetRowColumn(1, 0),

					new Label { Content = "Protocol", Padding = new Thickness() }
						.SetMargin(11, null, null, 4)
						.SetRowColumn(0, 1)
						.SetVisible(provider.Provider.KnownProvider is CustomOpenAI),

					new ComboBox().AddChildren("ChatCompletions", "Responses")
						.SetMargin(10)
						.SetRowColumn(1, 1)
						.SetVisible(provider.Provider.KnownProvider is CustomOpenAI)
						.AddBinding(Selector.SelectedItemProperty, nameof(AIProviderUIContext.Protocol),
							o => o.TargetNullValue = "ChatCompletions"
						)
				),
				ControlFactory.ContainerStack(
					grdConfig = new Grid()
						.AddColumnDefinitions(new[] { GridLength.Auto, new GridLength(200, GridUnitType.Star), GridLength.Auto })
						.AddRowDefinitions(new[] { GridLength.Auto, new GridLength(5), GridLength.Auto, new GridLength(0), GridLength.Auto, new GridLength(5), GridLength.Auto })
						.AddChildren(
							new Label { Content = "Auth Header " }.SetDescription("Set authorization header for custom AI provider", null),
							new Label { Content = "(optional)" }.SetRowColumn(0, 2),

							new Label { Content = "Auth Value " }.SetRowColumn(2, 0),

							new Label { Content = "Additional\nHeaders" }.SetRowColumn(6, 0),
							new Label { Content = "name:value" }.SetRowColumn(6, 2),

							txtAuthHeader = new TextBox().SetRowColumn(0, 1).AddTextBinding(nameof(AIProviderUIContext.AuthHeaderName), true),
							apiKeyHost = new Border().VerticallyCentered().SetRowColumn(2, 1),

							GetApiKeyNoteUI().SetRowColumn(4, 1),

							new TextBox { AcceptsReturn = true, Height = 60 }.SetRowColumn(6, 1).SetMargin(null, null, null, 3).AddTextBinding(nameof(AIProviderUIContext.AdditionalHeaders), true)
						)
				),
				GetModelsUI(null),
				GetBottomUI()
			)
		);

		HintProperties.SetHint(txtAuthHeader, "This is usually the word 'Authorization'");

		// The callback places the key editor's show button in column 2 of row 2, beside the auth
		// value host.
		apiKeyHost.Child = GetApiKeyUI(showButton => grdConfig.AddChildren(showButton.SetRowColumn(2, 2)),
			"This is usually your API key, sometimes prefixed with the word 'Bearer '.").SetMargin(0, 0, 0, 0);
	}
}
