using LINQPad.AI;
using LINQPad.UI.Dialogs;

#nullable enable

namespace LINQPad.UI.AI.ProvidersUI;

/// <summary>
/// The base of the provider windows: the parts that each of them stacks (the provider's heading, its API key, its
/// models, OK and Cancel), bound to the provider (the window's DataContext). Cancel puts back what the window changed;
/// OK is refused while a field fails its check (such as an empty custom endpoint).
/// </summary>
class ProviderWindow : DialogWindow
{
	public readonly AIProviderUIContext Context;
	public AIProvider Provider => Context.Provider;

	/// <summary>The model that the user added last in this window, or null.</summary>
	public AIModel? NewlyAddedModel { get; set; }
	/// <summary>Opens the model list with the box for a new model's ID focused.</summary>
	public bool AddNewModelOnLoad { get; set; }
	/// <summary>The user asked (from the invitation) to set up another provider instead.</summary>
	public bool ChooseNewProviderRequest { get; private set; }

	readonly (string ApiKey, string CustomEndpoint, string Protocol, string AuthHeaderName, string AdditionalHeaders, string AzureResource,
		string AzureDeployment, string AzureApiVersion, List<AIModel> Models, AIModel Chat, AIModel Manual, AIModel Automatic) _saved;

	PasswordBox? _pwdApiKey;
	TextBox? _txtApiKey, _txtNewModel;
	StackPanel? _panModels;
	Expander? _expModels;

	public ProviderWindow (AIProviderUIContext context)
	{
		Context = context;
		var p = context.Provider;
		_saved = (p.ApiKey, p.CustomEndpoint, p.Protocol, p.AuthHeaderName, p.AdditionalHeaders, p.AzureResource, p.AzureDeployment, p.AzureApiVersion,
			p.Models.ToList(), p.ChatModelOverride, p.ManualCompletionModelOverride, p.AutomaticCompletionModelOverride);
		DataContext = p;
		Width = 560;

		Loaded += (_, _) =>
		{
			if (!AddNewModelOnLoad || _expModels == null) return;
			_expModels.IsExpanded = true;
			_txtNewModel?.Focus();
		};
		Closed += (_, _) =>
		{
			if (DialogResult == true) return;
			(p.ApiKey, p.CustomEndpoint, p.Protocol, p.AuthHeaderName, p.AdditionalHeaders, p.AzureResource, p.AzureDeployment, p.AzureApiVersion,
				p.Models, p.ChatModelOverride, p.ManualCompletionModelOverride, p.AutomaticCompletionModelOverride) = _saved;
		};
	}

	public override void Accept ()
	{
		// A rule (such as NonEmptyString) is checked against what the box holds now, even if the user never typed in it.
		var invalid = this.FindVisualChildren<TextBox>().FirstOrDefault (t => t.IsVisible && t.GetBindingExpression (TextBox.TextProperty) is { } b && !b.ValidateWithoutUpdate());
		if (invalid != null)
		{
			invalid.Focus();
			return;
		}
		base.Accept();
	}

	/// <summary>The provider's name, and (when the context asks) an invitation to set up a provider with more models.</summary>
	protected FrameworkElement GetInstanceUI () => new StackPanel().SetMargin (bottom: 10).AddChildren (
		ControlFactory.InternalHeading (Provider.FriendlyName),
		Context.InviteOtherProviders
			? new WpfLinkLabel (() =>
			{
				ChooseNewProviderRequest = true;
				Accept();
			}) { Text = "Set up OpenRouter or Anthropic instead, for Claude, Gemini and more..." }
			: null);

	/// <summary>
	/// The API key, hidden until Show is pressed. placeShowButton puts the Show button where the caller wants it (else it
	/// stands to the right of the key); hint is shown in the empty box.
	/// </summary>
	protected FrameworkElement GetApiKeyUI (Action<Button>? placeShowButton = null, string? hint = null)
	{
		_pwdApiKey = new PasswordBox { Password = Provider.ApiKey ?? "" };
		_txtApiKey = new TextBox { Text = Provider.ApiKey ?? "", Visibility = Visibility.Collapsed };
		if (hint != null) _txtApiKey.WithHint (hint);
		_pwdApiKey.PasswordChanged += (_, _) => { if (_pwdApiKey.IsVisible) Provider.ApiKey = _txtApiKey.Text = _pwdApiKey.Password.Trim(); };
		_txtApiKey.TextChanged += (_, _) => { if (_txtApiKey.IsVisible) Provider.ApiKey = _pwdApiKey.Password = _txtApiKey.Text.Trim(); };

		var btnShow = new Button { Content = "Show" }.SetPadding (8, 1, 8, 1).SetMargin (left: 5).AddClickHandler (b =>
		{
			var show = _txtApiKey.Visibility != Visibility.Visible;
			_txtApiKey.SetVisible (show);
			_pwdApiKey.SetVisible (!show);
			b.Content = show ? "Hide" : "Show";
		});
		var keys = new Grid().AddChildren (_pwdApiKey, _txtApiKey);
		if (placeShowButton == null) return new DockPanel().AddChildren (btnShow.SetDock (Dock.Right), keys);
		placeShowButton (btnShow);
		return keys;
	}

	protected FrameworkElement GetApiKeyNoteUI () =>
		ControlFactory.InternalNote ($"The key is saved in {AISettings.FilePath}. It is sent only to this provider.").SetMargin (top: 3, bottom: 0);

	/// <summary>
	/// The provider's models: one to pick for a provider that serves one model (such as an Azure deployment), else the
	/// list (hide a model by unticking it, remove one that was added), a box to add a model by its ID, and the online
	/// library where the provider has one.
	/// </summary>
	protected FrameworkElement GetModelsUI (string? note = null)
	{
		if (!Provider.KnownProvider.AllowsMultipleModels)
		{
			var cboModel = new ComboBox { ItemsSource = Provider.Models, SelectedItem = Provider.ManualCompletionModel, DisplayMemberPath = nameof (AIModel.Name) };
			cboModel.SelectionChanged += (_, _) =>
				Provider.ChatModelOverride = Provider.ManualCompletionModelOverride = Provider.AutomaticCompletionModelOverride = (AIModel)cboModel.SelectedItem;
			return ControlFactory.ContainerStack (ControlFactory.InternalHeading ("Model"), cboModel, note == null ? null : ControlFactory.InternalNote (note));
		}

		_panModels = new StackPanel();
		_txtNewModel = new TextBox().WithHint ("Model ID, e.g. " + (Provider.Models.FirstOrDefault()?.ID ?? "gpt-4.1"));
		UpdateModels();
		return _expModels = new Expander
		{
			Header = "Models",
			IsExpanded = Context.ExpandModels || Provider.Models.Count == 0,
			Content = new StackPanel().SetMargin (left: 18, top: 3).AddChildren (
				note == null ? null : ControlFactory.InternalNote (note),
				_panModels,
				new DockPanel().SetMargin (top: 5).AddChildren (
					new Button { Content = "Add" }.SetPadding (8, 1, 8, 1).SetMargin (left: 5).SetDock (Dock.Right).AddClickHandler (_ =>
					{
						var id = _txtNewModel.Text.Trim();
						if (id.Length == 0) return;
						AddModel (NewlyAddedModel = new AIModel { ID = id });
						_txtNewModel.Text = "";
					}),
					CanBrowseOnline
						? new Button { Content = "Browse..." }.SetPadding (8, 1, 8, 1).SetMargin (left: 5).SetDock (Dock.Right).AddClickHandler (_ => BrowseOnlineBSync())
						: null,
					_txtNewModel))
		}.SetMargin (bottom: 10);
	}

	void UpdateModels ()
	{
		if (_panModels == null) return;
		_panModels.Children.Clear();
		foreach (var m in Provider.Models.ToArray())
			_panModels.Children.Add (new DockPanel().AddChildren (
				m.Predefined ? null : new WpfLinkLabel (() => { Provider.Models.Remove (m); UpdateModels(); }) { Text = "Remove" }.SetDock (Dock.Right),
				new CheckBox { Content = m.Name + (m.Name == m.ID ? "" : $"  ({m.ID})"), IsChecked = m.Visible }.AddClickHandler (c => m.Visible = c.IsChecked == true)));
	}

	/// <summary>Adds the model to the provider (a model of the same ID is replaced) and shows it.</summary>
	protected void AddModel (AIModel model)
	{
		Provider.Models.RemoveAll (m => m.ID == model.ID);
		model.OriginalIndex = Provider.Models.Count;
		Provider.Models.Add (model);
		UpdateModels();
	}

	protected void SetApiKey (string apiKey)
	{
		Provider.ApiKey = apiKey;
		if (_pwdApiKey != null) _pwdApiKey.Password = apiKey;
		if (_txtApiKey != null) _txtApiKey.Text = apiKey;
	}

	/// <summary>True when the provider has a library of models to browse (OpenRouter's).</summary>
	protected virtual bool CanBrowseOnline => false;

	protected virtual void BrowseOnlineBSync () { }

	protected FrameworkElement GetBottomUI () => ButtonPanel.OKCancel();
}
