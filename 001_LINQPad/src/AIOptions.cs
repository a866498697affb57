namespace LINQPad;

/// <summary>
/// The user's AI options (the options dialog's AI page), kept in AIOptions.xml in the settings folder. The keys are
/// not kept here but in the password store, under the names OpenAI.APIKey, Azure.OpenAIKey and CustomAI.HeaderValue.
/// </summary>
internal class AIOptions : SerializableOptions
{
	public static AIOptions Instance { get; } = Load<AIOptions> ();

	protected override string FilePath => Path.Combine (LocalUserOptions.Instance.GetSettingsFolder (), "AIOptions.xml");

	/// <summary>Reads the options again from the settings folder.</summary>
	public static void Refresh () => Instance.Read ();

	public bool Enabled, EnableAutomaticCompletions, ConfirmCompletionRequests, NoShiftSpaceShortcut, NoAltDotShortcut;

	/// <summary>"Azure", "Custom", or null for OpenAI.</summary>
	public string Provider;
	public bool IsAzure => Provider == "Azure";
	public bool IsCustom => Provider == "Custom";

	/// <summary>The model to ask for; empty for the provider's default.</summary>
	public string OpenAIModel;
	/// <summary>The Azure OpenAI resource, deployment, API version and model.</summary>
	public string AzureResource, AzureDeployment, AzureApiVersion, AzureModel;
	/// <summary>A custom OpenAI-compatible endpoint, the name of its authorization header, and its model.</summary>
	public string CustomEndpoint, CustomHeaderName, CustomModel;
	/// <summary>More request headers, one "Name: value" a line.</summary>
	public string AdditionalHeaders;
}
