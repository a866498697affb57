namespace LINQPad.UI.AI;

/// <summary>
/// Where a model selector (ModelSelectorProps) keeps the user's last choices: the provider, the model per provider, and
/// the reasoning effort. The base keeps them for the session; a subclass may store them (ChatModelSelectorDefault
/// stores the effort).
/// </summary>
class ModelSelectorDefault
{
	readonly Dictionary<string, string> _lastModels = new (StringComparer.OrdinalIgnoreCase);

	/// <summary>The ID of the provider last chosen, or null.</summary>
	public string LastSelectedChatProvider { get; set; }

	public virtual ReasoningEffort VariableReasoningEffort { get; set; } = ReasoningEffort.Mid;

	/// <summary>The name of the model last chosen with the provider, or null.</summary>
	public string GetLastSelectedChatModel (string providerID) => providerID != null && _lastModels.TryGetValue (providerID, out var m) ? m : null;

	public void SetLastSelectedChatModel (string providerID, string modelName)
	{
		if (providerID != null) _lastModels[providerID] = modelName;
	}
}
