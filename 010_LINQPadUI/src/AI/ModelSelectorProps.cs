/*
 * View model behind the provider/model/reasoning picker, raising change notifications for binding.
 * The provider and model lists are rebuilt from AISettings, and model lists end with sentinel
 * MetaAIModel entries. Choosing a sentinel reverts the selection and opens provider dialogs
 * instead. Real selections and effort changes are written back to the ModelSelectorDefault.
 * CopyFrom mirrors another instance without touching those saved defaults.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using LINQPad.AI;
using LINQPad.Internal;
using LINQPad.UI.AI.ProvidersUI;
using Exception = System.Exception;

namespace LINQPad.UI.AI;

class ModelSelectorProps : INotifyPropertyChanged {
	public event PropertyChangedEventHandler PropertyChanged;

	protected virtual void OnPropertyChanged(string propertyName) {
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}

	/// <summary>
	/// Returns false and raises nothing when the value is equal, so the change hooks in the setters
	/// below run only on real changes.
	/// </summary>
	protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null) {
		if (EqualityComparer<T>.Default.Equals(field, value)) 
			return false;

		field = value;
		OnPropertyChanged(propertyName);
		return true;
	}

	IList<AIProvider> _providersItemsSource;
	IList<AIModel>    _modelsItemsSource;
	AIProvider        _selectedProvider;
	AIModel           _selectedModel;
	ReasoningEffort   _reasoningEffort;
	bool              _thinkDeeper;

	public readonly ModelSelectorDefault Defaults;

	/// <summary>
	/// Assigning through the property runs OnReasoningEffortChanged, which writes the loaded value
	/// straight back to Defaults.
	/// </summary>
	public ModelSelectorProps(ModelSelectorDefault selectorModel) {
		Defaults = selectorModel;
		VariableReasoningEffort = selectorModel.VariableReasoningEffort;
	}
	
	/// <summary>
	/// The initializer sets fields directly, so no change events or Defaults writes fire, and both
	/// item lists are shared by reference with this instance.
	/// </summary>
	public ModelSelectorProps Clone() {
		var clone = new ModelSelectorProps(this.Defaults) {
			_providersItemsSource = this._providersItemsSource,
			_modelsItemsSource    = this._modelsItemsSource,
			_selectedProvider     = this._selectedProvider,
			_selectedModel        = this._selectedModel,
			_reasoningEffort      = this._reasoningEffort,
			_thinkDeeper          = this._thinkDeeper
		};

		return clone;
	}


	/// <summary>
	/// These sentinel models are appended to ModelsItemsSource; selecting one triggers a dialog in
	/// OnSelectedModelChanged rather than a real model choice.
	/// </summary>
	public static MetaAIModel ConfigureModelsToken { get; } = new() {
		Name = "more...",
	};
	
	public static MetaAIModel ConfigureModelsTokenOpenAI { get; } = new() {
		Name = "Configure OpenAI models...",
	};
	
	
	public static MetaAIModel AddProviderToken { get; } = new() {
		Name = "Enable Sonnet, Opus, Gemini and more...",
		IsBold = true
	};
	

	public IList<AIProvider> ProvidersItemsSource {
		get => this._providersItemsSource;
		set => SetProperty(ref _providersItemsSource, value);
	}
	
	public IList<AIModel> ModelsItemsSource {
		get => this._modelsItemsSource;
		set => SetProperty(ref _modelsItemsSource, value);
	}
	
	
	public AIProvider SelectedProvider {
		get => this._selectedProvider;
		set {
			// The old value is captured before SetProperty overwrites the field, so the change
			// hook can revert to it.
			var oldValue = this._selectedProvider;
			if (SetProperty(ref _selectedProvider, value)) 
				OnSelectedProviderChanged(oldValue, value);
		}
	}
	 
	public AIModel SelectedModel {
		get => this._selectedModel;
		set {
			var oldValue = this._selectedModel;
			if (SetProperty(ref _selectedModel, value)) 
				OnSelectedModelChanged(oldValue, value);
		}
	}
	
	/// <summary>
	/// Null when the provider offers no effort levels for this model, so callers send no reasoning
	/// hint.
	/// </summary>
	public ReasoningEffort? ReasoningEffortActual => 
		!SelectedProvider.KnownProvider.GetSupportedEffortLevels(SelectedModel).Values.Any()? null : 
			VariableReasoningEffort;
			
	
	public ReasoningEffort VariableReasoningEffort {
		get => this._reasoningEffort;
		set {
			var oldValue = this._reasoningEffort;
			if (SetProperty(ref _reasoningEffort, value)) {
				// The index is derived from the effort, so bound index controls must refresh as
				// well.
				OnPropertyChanged(nameof(VariableReasoningEffortIndex));
				OnReasoningEffortChanged(oldValue, value);
			}
		}
	}
	
	/// <summary>
	/// Empty when the model takes no reasoning hints; "Default" when there is no actual effort or
	/// no level list; otherwise the matching level's name.
	/// </summary>
	public string EffortDescription => SelectedModel is { SupportsReasoningHints: true } ? ReasoningEffortActual is { }  sme ? SupportedEffortLevels is { } levels ? levels.GetModelEffort(sme).Name : "Default" : "Default" : "";

	public SupportedEffortList? SupportedEffortLevels => SelectedProvider?.KnownProvider?.GetSupportedEffortLevels(SelectedModel);
	
	public int VariableReasoningEffortIndex {
		// Falls back to 0 when the provider has no level list.
		get => SupportedEffortLevels?.ToModelEffortIndex(VariableReasoningEffort) ?? 0;
		set {
			// Out-of-range indexes are ignored; with three levels, index 3 leaves the effort
			// unchanged.
			if (SupportedEffortLevels is {} supportedEffortLevels && value is >= 0 && value < supportedEffortLevels.Values.Length) 
				VariableReasoningEffort = supportedEffortLevels.Values[value].Effort;
		}
	}
	
	/// <summary>
	/// Suppressed while CopyFrom runs, so mirroring another selector does not overwrite the saved
	/// default.
	/// </summary>
	protected virtual void OnReasoningEffortChanged(ReasoningEffort oldValue, ReasoningEffort newValue) {
		if (!_suppressSettingDefaults) 
			Defaults.VariableReasoningEffort = this.VariableReasoningEffort;
	}

	protected virtual async void OnSelectedProviderChanged(AIProvider oldValue, AIProvider newValue) {
		var oldModel = oldValue;
	
		// The add-provider placeholder is not a real provider: after yielding, the selection is
		// put back and the add-provider dialogs run instead.
		if (newValue?.KnownProvider is AIKnownProvider.AddNewKnownProvider) {
			await DispatcherExtensions.YieldBackground();
			SelectedProvider = oldValue;
			await AddNewProviderBSync();
		}
		
		// Requiring a previous provider keeps the first selection from null from being saved as
		// the last choice.
		if (oldValue is { } && SelectedProvider is { }) {
			if (!_suppressSettingDefaults) 
				Defaults.LastSelectedChatProvider = SelectedProvider.ID;
		}
		
		UpdateModels();
	}

	protected virtual async void OnSelectedModelChanged(AIModel oldValue, AIModel newValue) {
		var oldModel = oldValue;
		
		// A sentinel was picked. Whether it is the add-provider token is read before the revert,
		// because the revert replaces SelectedModel.
		if (SelectedModel is MetaAIModel) {
			var addProvider = SelectedModel == AddProviderToken;
			await DispatcherExtensions.YieldBackground();
			
			SelectedModel = oldModel;

			if (addProvider) 
				await AddNewProviderBSync();
			else {
				// Opens the current provider's settings window set to add a model on load.
				var window = ProviderUIHelper.GetProviderWindow(SelectedProvider.KnownProvider, new AIProviderUIContext(
					SelectedProvider, AISettings.Instance.Providers,
					SelectedProvider.KnownProvider == AIKnownProvider.OpenAI.Instance && !AISettings.Instance.Providers.Any(p => p.KnownProvider == AIKnownProvider.OpenRouter.Instance), false));
				
				window.AddNewModelOnLoad = true;

				// A JSON snapshot taken before the dialog opens is used to find out whether any
				// settings changed, so that saving and refreshing happen only then.
				var oldJson = AISettings.Instance.ToJson();
				
				if (window.ShowDialog(true) == true) {
					var changed = AISettings.Instance.ToJson() != oldJson;
					
					if (changed) {
						AISettings.Instance.Save();
						MainForm.Instance?.UpdateAIProviders();
					}
					
					if (window.ChooseNewProviderRequest) {
						await AddNewProviderBSync();
					} else if (changed) {
						// So that it updates
						await DispatcherExtensions.YieldBackground();
						
						if (window.NewlyAddedModel is { } && ModelsItemsSource.Contains(window.NewlyAddedModel))
							SelectedModel = window.NewlyAddedModel;
					}
				}
			}
		} else if (oldModel is { } && oldModel is not MetaAIModel && SelectedModel is { } && SelectedProvider is { }) {
			if (!_suppressSettingDefaults) 
				Defaults.SetLastSelectedChatModel(SelectedProvider.ID, SelectedModel.Name);
		}
		
		// Supported effort levels depend on the model, so the index binding is refreshed for every
		// model change.
		OnPropertyChanged(nameof(VariableReasoningEffortIndex));
	}

	/// <summary>
	/// Either dialog being cancelled ends the flow with nothing saved; otherwise the provider is
	/// inserted at the front and saved before it is selected.
	/// </summary>
	async Task AddNewProviderBSync() {
		var win = new ChooseAIProviderWindow();
		if (win.ShowDialog(true) != true || win.ChosenProvider is not { }) return;

		var provider = new AIProvider(win.ChosenProvider);

		var providerWindow = ProviderUIHelper.GetProviderWindow(win.ChosenProvider, new AIProviderUIContext(provider, AISettings.Instance.Providers, false, false));
		if (providerWindow.ShowDialog(true) != true) return;

		AISettings.Instance.Providers.Insert(0, provider);
		AISettings.Instance.Save();

		await DispatcherExtensions.YieldBackground();
		
		this.SelectedProvider = providerWindow.Provider;

		if (providerWindow.NewlyAddedModel is { } && ModelsItemsSource.Contains(providerWindow.NewlyAddedModel))
			SelectedModel = providerWindow.NewlyAddedModel;
	}

	public void UpdateProviders() {
		string oldProviderName = SelectedProvider?.ID;
		// Null when the current model is the provider's default ChatModel, so UpdateModels falls
		// back to the saved choice or that default.
		var oldModelName = SelectedProvider?.ChatModel == SelectedModel ? null : SelectedModel.Name;

		var providers = AISettings.Instance.Providers.ToList();

		// The placeholder goes only into the displayed list; the reselection below reads
		// AISettings, so the placeholder is never picked as a fallback.
		if (!providers.Any(p => p.KnownProvider is AIKnownProvider.OpenRouter or AIKnownProvider.Anthropic)) {
			providers.Add(new AIProvider(AIKnownProvider.AddNewKnownProvider.Instance));
		}

		ProvidersItemsSource = providers;
		
		// Reselection happens only when the current provider is gone from settings. It tries the
		// old ID exactly, then ignoring case, then the saved last provider, then the first
		// provider.
		if ((SelectedProvider is null || !AISettings.Instance.Providers.Contains(SelectedProvider)) && AISettings.Instance.Providers.Any()) {
			if (oldProviderName is { })
				SelectedProvider = AISettings.Instance.Providers.FirstOrDefault(p => p.ID == oldProviderName)
				                   ?? AISettings.Instance.Providers.FirstOrDefault(p => p.ID.EqualsNoCaseOrdinal(oldProviderName));

			if (Defaults.LastSelectedChatProvider is {} && SelectedProvider is null) 
				SelectedProvider ??= AISettings.Instance.Providers.FirstOrDefault(p => p.ID == Defaults.LastSelectedChatProvider);
			
			SelectedProvider ??= AISettings.Instance.Providers.FirstOrDefault();
		}
		
		UpdateModels(oldModelName);
	}
	
	void UpdateModels(string? oldModelName = null) {
		// With no provider, both the list and the model are cleared.
		if (SelectedProvider is null) {
			ModelsItemsSource = null;
			SelectedModel = null;
			return;
		}

		
		IEnumerable<AIModel> models = SelectedProvider.Models.Where(m => m.Visible);
		
		// OpenAI and Azure OpenAI get the configure and add-provider sentinels only while neither
		// OpenRouter nor Anthropic is set up; all other cases get only "more...".
		if ((SelectedProvider.KnownProvider == AIKnownProvider.OpenAI.Instance || SelectedProvider.KnownProvider == AIKnownProvider.AzureOpenAI.Instance) && !AISettings.Instance.Providers.Any(p => p.KnownProvider == AIKnownProvider.OpenRouter.Instance || p.KnownProvider == AIKnownProvider.Anthropic.Instance)) {
			models = models.Append(ConfigureModelsTokenOpenAI).Append(AddProviderToken);
		} else {
			models = models.Append(ConfigureModelsToken);
		}
		
		ModelsItemsSource = models.ToArray();

		// With no name passed in, the model last saved for this provider is used. Matching is
		// exact first, then ignoring case, then the provider's ChatModel.
		oldModelName ??= Defaults.GetLastSelectedChatModel(SelectedProvider.ID);
		
		if (oldModelName is {}) {
			SelectedModel = ModelsItemsSource.FirstOrDefault(m => m.Name == oldModelName)
			                ?? ModelsItemsSource.FirstOrDefault(m => m.Name.EqualsNoCaseOrdinal(oldModelName));
		}
		
		SelectedModel ??= SelectedProvider.ChatModel;
	}
	
	bool _suppressSettingDefaults;

	/// <summary>
	/// The provider is set first because its change rebuilds the model list and picks a model,
	/// which the copied model then overrides. The finally block clears the flag even if a setter
	/// throws.
	/// </summary>
	public void CopyFrom(ModelSelectorProps fromProps) {
		this._suppressSettingDefaults = true;
		
		try {
			this.SelectedProvider = fromProps.SelectedProvider;
			this.SelectedModel = fromProps.SelectedModel;
			this.VariableReasoningEffort = fromProps.VariableReasoningEffort;
		} finally {
			this._suppressSettingDefaults = false;
		}
		
	}
}

/// <summary>
/// Sentinel entry in model lists; IsBold lets the list show it in bold.
/// </summary>
class MetaAIModel : AIModel {
	public bool IsBold;
}
