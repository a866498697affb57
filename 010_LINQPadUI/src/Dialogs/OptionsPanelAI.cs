/*
 * Builds the options page for AI completion and chat: a licence warning, the consent checkbox, the
 * choice of provider (OpenAI, Azure or a custom endpoint), fields for each provider, API keys,
 * model pickers and privacy notes. ReadControls loads the fields from AIOptions.Instance and from
 * the stored password names, and locks every input when the edition is below 3 or AI is disabled.
 * It then calls EnableControls, which shows only the controls for the selected provider. The radio
 * buttons and the enable checkbox also call EnableControls whenever they change. WriteControls
 * copies the fields back, stores the active provider's secret only if it was edited, and saves the
 * options.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using LINQPad.LanguageServices;
using LINQPad.Web;

namespace LINQPad.UI.Dialogs
{
/// <summary>
/// Options panel for AI settings; the UI tree is built once in the constructor, and the fields
/// below keep the controls that later code reads or toggles.
/// </summary>
class OptionsPanelAI : OptionsPanel
{
	/// <summary>
	/// Provider-specific containers; EnableControls sets each one to Visible or Collapsed to match
	/// the checked radio button.
	/// </summary>
	ContainerStack panAzure, panCustom, panCustomHeader;
	Label lblNoteKey1, lblNoteKey2;
	CheckBoxWithReset chkEnableAI;
	RadioButton rbOpenAI, rbAzure, rbCustom;
	TextBox txtAzureResource, txtAzureDeployment, txtAzureVersion;
	TextBox txtCustomEndpoint, txtCustomHeader, txtAdditionalHeaders;
	PasswordBox txtCustomHeaderValue;
	Label lblApiKey;
	PasswordBox txtOpenAIKey, txtAzureKey;
	/// <summary>
	/// Inline run in the Util.GetPassword tip whose text EnableControls sets to the password name
	/// of the current provider.
	/// </summary>
	Run runApiKeyName;
	TextBlock tbOpenAILinks, tbAzureLinks;
	ComboBox cboOpenAIModel, cboAzureModel, cboCustomModel;

	public const string PanelText = "AI Completion & Chat";
	/// <summary>
	/// Shown in a key box in place of the real secret when a key is already stored, so the secret
	/// itself is never loaded into the UI; WriteControls treats an unchanged placeholder as "no
	/// edit".
	/// </summary>
	const string PlaceholderPassword = "***************";

	public OptionsPanelAI() : base(PanelText)
	{
		// The warning block appears when the edition is below 3 or DisableAI is set; a null
		// MainForm.Instance counts as edition 0 and so shows the warning. Otherwise null is passed
		// in its place.
		this.AddChildren(
		(MainForm.Instance?.Edition ?? 0) < 3 || AutocompletionManager.DisableAI
			? new DockPanel().SetMargin(null, null, null, 10).AddChildren(
					WpfImages.Warning.ToImage(35.0, @"WpfImages.Warning").SetDock(Dock.Left).SetMargin(null, null, 10, null),
					new StackPanel().AddChildren(
							ControlFactory.InternalHeading(AutocompletionManager.DisableAI
								? "AI features are disabled with this license"
								: "LINQPad's AI features require a LINQPad Premium Edition license."
							),
							AutocompletionManager.DisableAI ? null : new WpfLinkLabel(() => WebHelper.LaunchBrowser(@"http://www.vendor.example/Purchase.aspx"))
							{
								Text = "View Upgrade Options"
							}
					))
			: null,

		"LINQPad's AI engine works with your ChatGPT API or Azure OpenAI account.\nUse of ChatGPT is subject to OpenAI's ".ToTextBlock(true, true, 1.5, false).AddChildren(
			NewHyperlink("privacy policy", new (@"https://openai.com/policies/privacy-policy")),
			new Run(", "),
			NewHyperlink("terms of use", new (@"https://openai.com/policies/terms-of-use")),
			new Run(" and "),
			NewHyperlink("usage fees", new (@"https://openai.com/pricing")),
			new Run(". Microsoft's OpenAI service is subject to your agreement with Microsoft.")).SetMargin (null, null, null, 7),

		(ControlFactory.ContainerStack(
			ControlFactory.InternalHeading("By enabling this option, you agree to send data to OpenAI or Microsoft Azure:"),
			chkEnableAI = NewCheckBox("Enable AI completion & AI chat assistant", false, AIOptions.Instance, "Enabled", _ => EnableControls()).AutoDescription().WithNoReset(),
			NewCheckBox("Ask for confirmation before sending completion data", false, AIOptions.Instance, "ConfirmCompletionRequests").AutoDescription().WithNoReset(),
			lblNoteKey1 = ControlFactory.InternalNote(AllCommands.AIComplete.GetGestureString() + " to activate AI completion").SetMargin (null, 5, null, null),
			ControlFactory.LeftRight(
				lblNoteKey2 = ControlFactory.InternalNote(AllCommands.AIChat.GetGestureString() + " to activate an AI chat prompt"),
				new WpfLinkLabel(() => {
					// The hard cast assumes the panel is hosted in a DialogWindow. The dialog is
					// accepted before the key-binding editor opens, filtered to "AI".
					var dialog = (DialogWindow)Window.GetWindow(this);
					dialog.Accept();
					MainForm.Instance.OpenCustomKeyBindings(false, @"""AI""");
				}) { Text = "Customize keyboard shortcuts", Margin = lblNoteKey2.Margin }))),

		ControlFactory.ContainerStack(
			ControlFactory.InternalHeading("Provider"),
			rbOpenAI = NewRadioButton("OpenAI", null, null, _ => EnableControls()).SetDescription(@"Select OpenAI (ChatGPT) AI provider"),
			rbAzure = NewRadioButton("Microsoft Azure", null, null, _ => EnableControls()).SetDescription(@"Select Microsoft Azure AI provider"),
			rbCustom = NewRadioButton("Custom", null, null, _ => EnableControls()).SetDescription(@"Select Custom AI provider")),

		(panAzure = ControlFactory.ContainerStack(
			new Grid()
				.AddColumnDefinitions(new GridLength[] {
					GridLength.Auto,
					new GridLength(200, GridUnitType.Star),
					GridLength.Auto
				})
				.AddRowDefinitions(new GridLength[] {
					GridLength.Auto,
					new GridLength(3),
					GridLength.Auto,
					new GridLength(3),
					GridLength.Auto
				})
				.AddChildren(
					new Label { Content = @"Resource Name" },
					new Label { Content = @"Deployment Name" }.SetRowColumn(2, 0),
					new Label { Content = @"Version Override" }.SetRowColumn(4, 0),
					new Label { Content = @"(optional)" }.SetRowColumn(4, 2),

					txtAzureResource = new TextBox().SetRowColumn(0, 1),
					txtAzureDeployment = new TextBox().SetRowColumn(2, 1),
					txtAzureVersion = new TextBox().SetRowColumn(4, 1)
				))),

		(panCustom = ControlFactory.ContainerStack(
			ControlFactory.InternalHeading("Custom Endpoint").AutoDescription(),
			txtCustomEndpoint = new TextBox().SetMargin (null, null, null, 8),

			(panCustomHeader = ControlFactory.ContainerStack(
				new Grid()
					.AddColumnDefinitions(new GridLength[] {
						GridLength.Auto,
						new GridLength(200, GridUnitType.Star),
						GridLength.Auto
					})
					.AddRowDefinitions(new GridLength[] {
						GridLength.Auto,
						new GridLength(3),
						GridLength.Auto,
						new GridLength(3),
						GridLength.Auto
					})
					.AddChildren(
						new Label { Content = @"Auth Header" }.SetDescription(@"Set authorization header for custom AI provider"),
						new Label { Content = @"(optional)" }.SetRowColumn(0, 2),
						new Label { Content = @"Header Value " }.SetRowColumn(2, 0),
						new Label { Content = "Additional\nHeaders" }.SetRowColumn(4, 0),
						new Label { Content = @"name:value" }.SetRowColumn(4, 2),

						txtCustomHeader = new TextBox().SetRowColumn(0, 1),
						txtCustomHeaderValue = new PasswordBox().SetRowColumn(2, 1),
						txtAdditionalHeaders = new TextBox { AcceptsReturn = true, Height = 50 }.SetRowColumn(4, 1).SetMargin (null, null, null, 3)
					)).SecondLevelContainer()))),

		(ControlFactory.ContainerStack(
			lblApiKey = ControlFactory.InternalHeading("API Key").AutoDescription(),
			txtOpenAIKey = new PasswordBox(),
			txtAzureKey = new PasswordBox(),

			ControlFactory.InternalNote("Tip: Access your key programmatically with Util.GetPassword(\"".ToTextBlock(false)
				.AddChildren(
					runApiKeyName = new Run(),
					new Run(@""")")))
				.SetMargin (null, 5, null, null))),

		tbOpenAILinks = @"".ToTextBlock(true, false, 1.5).AddChildren(
			NewHyperlink("Sign up for an OpenAI account", new (@"https://platform.openai.com/signup")), new LineBreak(),
			NewHyperlink("Generate an API key", new (@"https://platform.openai.com/account/api-keys")), new LineBreak(),
			NewHyperlink("Show account usage and fees", new (@"https://platform.openai.com/account/usage"))
		),

		tbAzureLinks = @"".ToTextBlock(true, false, 1.5).AddChildren(
			NewHyperlink("Help me create an Azure OpenAI resource and GPT deployment", new (@"https://learn.microsoft.com/en-us/azure/cognitive-services/openai/how-to/create-resource?pivots=web-portal"))
		),

		ControlFactory.ExternalHeading("Options").SetMargin (null, 8, null, null),

		ControlFactory.ContainerStack(
				new DockPanel {
					LastChildFill = false,
				}.AddChildren(
						ControlFactory.InternalHeading("Model (blank for default)").SetDescription(@"Select AI Model").SetDock(Dock.Left),
						@"Default is currently ".ToTextBlock().AddChildren(
							NewHyperlink("GPT-4.1", new (@"https://openai.com/api/pricing/"))
							).SetMargin (null, null, null, 3).SetDock(Dock.Right)
				),
				cboOpenAIModel = NewComboBox(null, true),
				cboAzureModel = NewComboBox(null, true),
				cboCustomModel = NewComboBox(null, true),
				ControlFactory.InternalNote(@"o1 and o3-mini are reasoning models, which are slower and more expensive."),
				@"".ToTextBlock(true, false, 1.5).AddChildren(
					NewHyperlink("View documentation and pricing for OpenAI models", new (@"https://platform.openai.com/docs/models")), new LineBreak(),
					NewHyperlink("Learn about when to use reasoning models", new (@"https://platform.openai.com/docs/guides/reasoning-best-practices")))
		),

		ControlFactory.ExternalHeading("Privacy Information").SetMargin (null, 5, null, null),

		ControlFactory.ContainerStack(
			ControlFactory.InternalHeading(@"The following data is sent to OpenAPI when you request AI assistance:"),
			"    • text from your current script\r\n    • a list of NuGet package references and namespace imports\r\n    • questions that you explicitly ask the AI engine".ToTextBlock(true, true, 1.5, false).SetMargin (null, null, null, 7),
			ControlFactory.InternalHeading(@"The following data is NOT sent:"),
			"    • database connection details (entered via the Connection Properties dialog)\r\n    • passwords or API keys stored via Util.GetPassword\r\n    • results from executing a script (including database content)".ToTextBlock(true, true, 1.5, false).SetMargin (null, null, null, 7),
			@"You can avoid storing passwords, API keys, and other high-value secrets in source code by utilizing LINQPad's Util.GetPassword method, or a key management system such as Azure KeyVault.".ToTextBlock(true, true, 1.5, false)));

		// The three model combos share the 200 minimum width, set after construction because they
		// are created inline above.
		cboOpenAIModel.MinWidth = cboAzureModel.MinWidth = cboCustomModel.MinWidth = 200;
	}

	/// <summary>
	/// Syncs visibility with the checkbox and radio buttons; it is called at the end of
	/// ReadControls and from each radio button and the enable checkbox when they change.
	/// </summary>
	void EnableControls()
	{
		// IsChecked is a nullable bool, so an indeterminate (null) state hides the shortcut notes
		// just as false does.
		lblNoteKey1.SetVisible (chkEnableAI.CheckBox.IsChecked == true);
		lblNoteKey2.SetVisible (chkEnableAI.CheckBox.IsChecked == true);

		tbOpenAILinks.Visibility = txtOpenAIKey.Visibility = (rbOpenAI.IsChecked == true).VisibleOrCollapsed();
		tbAzureLinks.Visibility = txtAzureKey.Visibility = panAzure.Visibility = (rbAzure.IsChecked == true).VisibleOrCollapsed();

		panCustom.Visibility = (rbCustom.IsChecked == true).VisibleOrCollapsed();

		// A custom provider authenticates through the header value in panCustom, so the API Key
		// heading is hidden; both key boxes are also collapsed then, since neither OpenAI nor
		// Azure is checked.
		lblApiKey.Visibility = (rbCustom.IsChecked != true).VisibleOrCollapsed();

		cboOpenAIModel.Visibility = (rbOpenAI.IsChecked == true).VisibleOrCollapsed();
		cboAzureModel.Visibility = (rbAzure.IsChecked == true).VisibleOrCollapsed();
		cboCustomModel.Visibility = (rbCustom.IsChecked == true).VisibleOrCollapsed();

		// Any state other than OpenAI gives "Azure API Key", including Custom, where the label is
		// hidden anyway.
		lblApiKey.Content = rbOpenAI.IsChecked == true ? @"OpenAI API Key" : @"Azure API Key";
		// For example, with Custom checked the tip reads Util.GetPassword("CustomAI.HeaderValue");
		// these are the same names ReadControls looks up in PasswordNames.
		runApiKeyName.Text = rbCustom.IsChecked == true ? "CustomAI.HeaderValue" : rbOpenAI.IsChecked == true ? "OpenAI.APIKey" : "Azure.OpenAIKey";
	}

	/// <summary>
	/// Loads settings into the controls, after the base class has read its own bound controls such
	/// as the checkboxes.
	/// </summary>
	public override void ReadControls()
	{
		base.ReadControls();

		// Unlike the constructor's ?? 0, a null MainForm.Instance makes this lifted comparison
		// false, so in that case only DisableAI triggers the lockdown.
		if ((MainForm.Instance?.Edition < 3) || AutocompletionManager.DisableAI) {
			chkEnableAI.CheckBox.IsChecked = false;

			// Disables every input-type control found in the panel's visual tree, leaving links
			// and labels usable.
			foreach (var c in
				from c in this.FindVisualChildren<FrameworkElement>()
				where c is CheckBoxWithReset || c is TextBox || c is PasswordBox || c is RadioButton || c is ComboBox
				select c
			)
				c.IsEnabled = false;
		}

		rbAzure.IsChecked = AIOptions.Instance.IsAzure;
		rbCustom.IsChecked = AIOptions.Instance.IsCustom;
		// OpenAI is the fallback provider whenever the stored options are neither Azure nor
		// Custom.
		rbOpenAI.IsChecked = !AIOptions.Instance.IsAzure && !AIOptions.Instance.IsCustom;

		txtAzureResource.Text = AIOptions.Instance.AzureResource;
		txtAzureDeployment.Text = AIOptions.Instance.AzureDeployment;
		txtAzureVersion.Text = AIOptions.Instance.AzureApiVersion;

		txtCustomEndpoint.Text = AIOptions.Instance.CustomEndpoint;
		txtCustomHeader.Text = AIOptions.Instance.CustomHeaderName;
		txtAdditionalHeaders.Text = AIOptions.Instance.AdditionalHeaders;

		// Each combo gets the same preset list before its stored text is assigned.
		AddModelNames(cboOpenAIModel);
		AddModelNames(cboAzureModel);
		AddModelNames(cboCustomModel);

		cboOpenAIModel.Text = AIOptions.Instance.OpenAIModel;
		cboAzureModel.Text = AIOptions.Instance.AzureModel;
		cboCustomModel.Text = AIOptions.Instance.CustomModel;

		// A key that exists shows the placeholder and a missing one shows an empty box; the real
		// secret is never read here.
		txtOpenAIKey.Password = PasswordNames.Contains("OpenAI.APIKey") ? PlaceholderPassword : "";
		txtAzureKey.Password = PasswordNames.Contains("Azure.OpenAIKey") ? PlaceholderPassword : "";
		txtCustomHeaderValue.Password = PasswordNames.Contains("CustomAI.HeaderValue") ? PlaceholderPassword : "";

		// Snapshot of what each box showed at load time; WriteControls compares against it to tell
		// whether the user edited a key.
		_oldOpenAIKey = txtOpenAIKey.Password;
		_oldAureKey = txtAzureKey.Password;
		_oldCustomKey = txtCustomHeaderValue.Password;

		EnableControls();
	}

	/// <summary>
	/// Fills a model combo with presets; the first, empty entry stands for the default model, as
	/// the "blank for default" heading says. It is internal static so it can be reused elsewhere.
	/// </summary>
	internal static void AddModelNames(ComboBox cbo)
	{
		cbo.Items.AddItems("");
		cbo.Items.AddItems("gpt-4.1");
		cbo.Items.AddItems("gpt-4.1-mini");
		cbo.Items.AddItems(@"gpt-4o");
		cbo.Items.AddItems(@"gpt-4o-mini");
		cbo.Items.AddItems("o1");
		cbo.Items.AddItems("o3-mini");
	}

	/// <summary>
	/// Values the password boxes held after ReadControls (either the placeholder or an empty
	/// string).
	/// </summary>
	string _oldOpenAIKey, _oldAureKey, _oldCustomKey;

	/// <summary>
	/// Writes the controls back to AIOptions.Instance and persists them; it always returns true.
	/// </summary>
	public override bool WriteControls()
	{
		// OpenAI is stored as a null Provider, which ReadControls reads back as the fallback case.
		AIOptions.Instance.Provider = rbAzure.IsChecked == true ? @"Azure" : rbCustom.IsChecked == true ? @"Custom" : null;

		AIOptions.Instance.AzureResource = txtAzureResource.Text;
		AIOptions.Instance.AzureDeployment = txtAzureDeployment.Text;
		AIOptions.Instance.AzureApiVersion = txtAzureVersion.Text;

		AIOptions.Instance.CustomEndpoint = txtCustomEndpoint.Text;
		AIOptions.Instance.CustomHeaderName = txtCustomHeader.Text;
		AIOptions.Instance.AdditionalHeaders = txtAdditionalHeaders.Text;

		AIOptions.Instance.OpenAIModel = cboOpenAIModel.Text;
		AIOptions.Instance.AzureModel = cboAzureModel.Text;
		AIOptions.Instance.CustomModel = cboCustomModel.Text;

		// Only the selected provider's secret is written, so edits in the hidden key boxes are
		// discarded. Example: a stored key shows the placeholder; if left untouched it equals
		// _oldOpenAIKey and nothing is written. If the user clears the box, "" differs from the
		// placeholder and NullIfEmpty stores null. If no key was stored (old value ""), typing one
		// stores it.
		if (rbCustom.IsChecked == true) {
			if (txtCustomHeaderValue.Password != _oldCustomKey) AIOptions.CustomHeaderValue = txtCustomHeaderValue.Password.NullIfEmpty();
		} else if (rbOpenAI.IsChecked == true) {
			if (txtOpenAIKey.Password != _oldOpenAIKey) AIOptions.OpenAIKey = txtOpenAIKey.Password.NullIfEmpty();
		} else {
			if (txtAzureKey.Password != _oldAureKey) AIOptions.AzureKey = txtAzureKey.Password.NullIfEmpty();
		}

		// The base class writes its bound controls first, then the whole options object is saved.
		base.WriteControls();
		AIOptions.Instance.SaveAndOverwrite();

		return true;
	}
}
}
