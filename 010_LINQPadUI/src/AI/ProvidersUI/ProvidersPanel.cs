/*
 * Builds the options page for AI features: an edition or license warning, checkboxes bound to
 * AIOptions, shortcut notes, a list of provider panels and privacy text. ReadControls makes a
 * working copy of the AI settings, snapshots their JSON and XML forms, and creates one
 * ProviderPanel per provider. While the dialog is open, Add, SetAsDefault and RemoveProvider
 * change the panel list, and the first panel is marked as the default provider. WriteControls
 * rebuilds the provider list from the panel order and saves settings or options only when their
 * serialized text has changed.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LINQPad.AI;
using LINQPad.ExecutionModel;
using LINQPad.LanguageServices;
using LINQPad.UI.Dialogs;
using LINQPad.Web;

namespace LINQPad.UI.AI.ProvidersUI
{
	class ProvidersPanel : OptionsPanel
	{
		public const string PanelText = "AI Completion, Agent & Chat";

		ContainerStack panAzure, panCustom, panCustomHeader;
		Label lblNoteKey1, lblNoteKey2, lblNoteKey3;

		CheckBoxWithReset chkEnableAI, chkAuto;
		ContainerStack panShortcuts;
		TextBlock tbNoProviders;
		Button btnAddProvider;

		/// <summary>
		/// Wraps panProviders.Children, so adding, removing or reordering here changes the visible
		/// stack directly; index 0 is the default provider.
		/// </summary>
		public readonly TypedCollectionProxy<ProviderPanel> Providers;
		StackPanel panProviders;

		/// <summary>
		/// The working copy that the provider panels edit; it replaces AISettings.Instance only in
		/// WriteControls.
		/// </summary>
		AISettings _aiSettings;
		/// <summary>
		/// Snapshots from ReadControls, compared in WriteControls to decide whether anything needs
		/// saving.
		/// </summary>
		string _jsonBefore, _xmlBefore;

		public ProvidersPanel()
			: base(PanelText)
		{
			// The warning block is built only when the edition is below 3 or DisableAI is set;
			// with DisableAI the upgrade link is left out and every later section is hidden.
			this.AddChildren(

				(MainForm.Instance?.Edition ?? 0) < 3 || AutocompletionManager.DisableAI ? new DockPanel().SetMargin(bottom: 10).AddChildren(
					WpfImages.Warning.ToImage(35).SetDock(Dock.Left).SetMargin(right: 10),
					new StackPanel().AddChildren(
						ControlFactory.InternalHeading(AutocompletionManager.DisableAI ? $"AI features are disabled with this license" : "LINQPad's AI features require a LINQPad Premium Edition license."),
						!AutocompletionManager.DisableAI ? new WpfLinkLabel(() => WebHelper.LaunchBrowser("http://www.querytool.example/Purchase.aspx")) { Text = "View Upgrade Options" } : null
					)
				) : null,

				"LINQPad works with OpenRouter.ai or a provider of your choice.".ToTextBlock().SetMargin(bottom: 7).SetVisible(visible: !AutocompletionManager.DisableAI),

				ControlFactory.ContainerStack
				(
					ControlFactory.InternalHeading("By enabling this option, you agree to send data to a third-party AI provider:"),
					chkEnableAI =	NewCheckBox("Enable AI features", false, options: AIOptions.Instance, nameof(AIOptions.Enabled), _ => EnableControls()).AutoDescription("agent openai gpt").WithNoReset(),

					chkAuto = 		NewCheckBox("Enable automatic completion with C# scripts", false, options: AIOptions.Instance, nameof(AIOptions.EnableAutomaticCompletions), chk => EnableControls()).AutoDescription(null).WithNoReset(),
					NewCheckBox("Ask for confirmation before sending completion data", false, options: AIOptions.Instance, nameof(AIOptions.ConfirmCompletionRequests)).AutoDescription(null).WithNoReset()
				).SetVisible(visible: !AutocompletionManager.DisableAI),

				panShortcuts = ControlFactory.ContainerStack
				(
					ControlFactory.InternalHeading("AI Completion Shortcuts").AutoDescription("keyboard"),
					NewCheckBox("Shift+Space", true, nameof(AIOptions.NoShiftSpaceShortcut), options: AIOptions.Instance).SetVisible(!IsMac),
					NewCheckBox("Alt+.", true, nameof(AIOptions.NoAltDotShortcut), options: AIOptions.Instance).SetVisible(!IsMac),
					lblNoteKey1 = ControlFactory.InternalNote($"Press {AllCommands.AIComplete.GetGestureString()} to activate AI completion").SetMargin(bottom: 0).SetVisible(IsMac),
					lblNoteKey2 = ControlFactory.InternalNote($"Press {AllCommands.AIEditorAgent.GetGestureString()} for AI agent").SetMargin(bottom: 0),
					ControlFactory.LeftRight(lblNoteKey3 = ControlFactory.InternalNote($"Press {AllCommands.AIChat.GetGestureString()} for a new AI chat"), new WpfLinkLabel(() => {
						// The cast assumes the panel is hosted in a DialogWindow, which is
						// accepted rather than cancelled before the key bindings open, filtered to
						// AI commands.
						var win = (DialogWindow)Window.GetWindow(this);
						win.Accept();
						MainForm.Instance.OpenCustomKeyBindings(false, "\"AI\"");
					}) { Text = "Customize keyboard shortcuts", Margin = lblNoteKey3.Margin })
				).SetVisible(visible: !AutocompletionManager.DisableAI),

				ControlFactory.ExternalHeading("Providers").SetDescription("AI Provider Setup").SetVisible(!AutocompletionManager.DisableAI),
				tbNoProviders = "You haven't yet added a provider.".ToTextBlock(false, false, null, true).BindToTheme(TextBlock.ForegroundProperty, "RedTextBrush").SetMargin(bottom: 5).SetVisible(!AutocompletionManager.DisableAI),

				btnAddProvider = new Button
				{
					Content = new StackPanel { Orientation = Orientation.Horizontal }.AddChildren(WpfImages.MagicWand.ToImage(14), "  Add AI Provider...".ToTextBlock(true, false, null, false))
				}.LeftAligned().SetMargin(bottom: 10).AddClickHandler(_ => Add()).SetVisible(!AutocompletionManager.DisableAI),

				panProviders = new StackPanel().SetVisible(!AutocompletionManager.DisableAI),

				ControlFactory.ExternalHeading("Privacy").SetDescription("AI Privacy").SetVisible(!AutocompletionManager.DisableAI),
				new Expander
				{
					Header = "Privacy Information",
					Content = new StackPanel
					{
						Margin = new Thickness(8, 5, 8, 5),
						Children =
						{
							ControlFactory.InternalHeading("The following data is sent when you request AI assistance:"),
							(
@"    • questions that you explicitly ask the AI engine
    • text from your current script
    • script properties including a list of NuGet package references and namespace imports
    • autocompletion listings
    • database schemas (if you enable this option)
    • errors from failed unit tests (if you click this option)"
							).ToTextBlock().SetMargin(bottom: 7),
							ControlFactory.InternalHeading("The following data is NOT sent:"),
							(
@"    • database connection string details (entered via the Connection Properties dialog)
    • passwords or API keys stored via Util.GetPassword
    • results from executing a script (including database content)"
							).ToTextBlock().SetMargin(bottom: 7),
							"You can avoid storing passwords, API keys, and other high-value secrets in source code by utilizing LINQPad's Util.GetPassword method or a key management system such as Azure KeyVault.".ToTextBlock()
						}
					}.WithBorder(new Thickness(), null, new Thickness()).BindToTheme(Panel.BackgroundProperty, "ContainerLowBrush")
				}.SetMargin(bottom: 10).SetVisible(!AutocompletionManager.DisableAI)
			);

			// Assigned after AddChildren because panProviders is only created inside that
			// expression.
			Providers = new TypedCollectionProxy<ProviderPanel>(panProviders.Children);
		}

		void EnableControls()
		{
			// An indeterminate checkbox (null) counts as unchecked, and DisableAI overrides the
			// checkbox.
			bool enabled = (chkEnableAI.CheckBox.IsChecked ?? false) && !AutocompletionManager.DisableAI;
			panShortcuts.SetVisible(enabled);
			panProviders.SetVisible(enabled);
			btnAddProvider.SetVisible(enabled);
			foreach (var p in Providers)
				p.EnableAutoModel(chkAuto.CheckBox.IsChecked ?? false);
		}

		public override void ReadControls()
		{
			// The live settings are written to JSON and loaded into a new object, so panel edits
			// don't reach AISettings.Instance until the page is accepted.
			_aiSettings = new AISettings();
			_aiSettings.LoadFromJson(AISettings.Instance.ToJson());

			// The snapshot comes from the copy, so WriteControls compares two strings produced by
			// the same serializer.
			_jsonBefore = _aiSettings.ToJson();
			_xmlBefore = AIOptions.Instance.ToXElement().ToString();

			foreach (var p in _aiSettings.Providers)
				Providers.Add(new ProviderPanel(this, p));

			// base.ReadControls runs first so the checkboxes hold their loaded states when
			// EnableControls reads them.
			base.ReadControls();
			UpdateSetAsDefaults();
			EnableControls();
		}

		public override bool WriteControls()
		{
			// Refilled from panel order, so removals and reorders become the stored order; panels
			// [B, A] after making B default save as [B, A].
			_aiSettings.Providers.Clear();

			foreach (var pp in Providers)
				_aiSettings.Providers.Add(pp.Provider);

			var jsonAfter = _aiSettings.ToJson();

			// When nothing differs, the global instance is left untouched and nothing is saved or
			// refreshed.
			if (_jsonBefore != jsonAfter)
			{
				AISettings.Instance = _aiSettings;
				AISettings.Instance.Save();
				MainForm.Instance?.UpdateAIProviders();
			}

			// base.WriteControls pushes checkbox values into AIOptions.Instance, so this
			// comparison has to come after it.
			base.WriteControls();
			if (_xmlBefore != AIOptions.Instance.ToXElement().ToString())
				AIOptions.Instance.SaveAndOverwrite();

			return true;
		}

		/// <summary>
		/// Moves the panel to the front: with [A, B, C], choosing C gives [C, A, B] and C becomes
		/// the default.
		/// </summary>
		public void SetAsDefault(ProviderPanel pp)
		{
			Providers.Remove(pp);
			Providers.Insert(0, pp);
			UpdateSetAsDefaults();
		}

		public void RemoveProvider(ProviderPanel pp)
		{
			Providers.Remove(pp);
			UpdateSetAsDefaults();
		}

		void UpdateSetAsDefaults()
		{
			// Providers[0] is read only inside the loop, so an empty list never indexes it.
			foreach (var p in Providers)
				p.IsDefaultProvider = p == Providers[0];

			tbNoProviders.SetVisible(Providers.Count == 0);

			// The button gets taller padding (6 instead of 4) while no provider exists.
			btnAddProvider.SetPadding(40, Providers.Count == 0 ? 6 : 4, 40, Providers.Count == 0 ? 6 : 4);
		}

		void Add()
		{
			var chooser = new ChooseAIProviderWindow { Owner = Window.GetWindow(this) };
			// Both the chooser and the setup window must be confirmed; cancelling either one
			// leaves the list unchanged.
			if (!(chooser.ShowDialog(true) ?? false) || chooser.ChosenProvider == null)
				return;

			var p = new AIProvider(chooser.ChosenProvider);
			// The setup window gets a context that also lists the providers already configured.
			var setupWindow = ProviderUIHelper.GetProviderWindow(chooser.ChosenProvider, GetProviderUIContext(p));
			if (!(setupWindow.ShowDialog(true) ?? false))
				return;

			var pp = new ProviderPanel(this, p);
			Providers.Add(pp);
			// A new panel needs the current automatic-completion state, because EnableControls
			// only reaches panels that already exist.
			pp.EnableAutoModel(chkAuto.CheckBox.IsChecked ?? false);
			UpdateSetAsDefaults();
		}

		/// <summary>
		/// Passes every panel's provider in current order, with InviteOtherProviders always false.
		/// </summary>
		public AIProviderUIContext GetProviderUIContext(AIProvider provider, bool expandModels = false)
			=> new(provider, Providers.Select(p => p.Provider), InviteOtherProviders: false, expandModels);
	}
}
