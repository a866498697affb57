using System.Text.Json;
using System.Text.Json.Serialization;
using LINQPad.AI;
using LINQPad.Copilot;

namespace LINQPad;

/// <summary>
/// An AI provider that the user set up: which known provider it is, its settings (key, endpoint, headers, Azure
/// resource), its models and the models picked for each task. AISettings saves it as JSON.
/// </summary>
public class AIProvider
{
	[JsonConverter (typeof (KnownProviderConverter))]
	public AIKnownProvider KnownProvider { get; }

	public string ApiKey { get; set; }

	/// <summary>A custom provider's address (e.g. https://host/v1); for a known provider, one that replaces its own.</summary>
	public string CustomEndpoint { get; set; }

	/// <summary>The protocol of a custom OpenAI provider: "ChatCompletions" (also when null) or "Responses".</summary>
	public string Protocol { get; set; }

	/// <summary>The header that carries ApiKey as it stands; null for the protocol's own (Authorization: Bearer, api-key, x-api-key).</summary>
	public string AuthHeaderName { get; set; }

	/// <summary>More headers to send, one "name:value" a line.</summary>
	public string AdditionalHeaders { get; set; }

	public string AzureResource { get; set; }
	public string AzureDeployment { get; set; }
	public string AzureApiVersion { get; set; }

	/// <summary>The GitHub Enterprise host for Copilot, or null for github.com.</summary>
	public string GitHubHost { get; set; }

	public List<AIModel> Models { get; set; }

	// The models picked for each task, by ID (null: the known provider's default).
	[JsonInclude] internal string ChatModelID { get; set; }
	[JsonInclude] internal string ManualCompletionModelID { get; set; }
	[JsonInclude] internal string AutomaticCompletionModelID { get; set; }

	[JsonConstructor]
	public AIProvider (AIKnownProvider knownProvider)
	{
		KnownProvider = knownProvider;
		Models = knownProvider.PredefinedModels.Select (m => m.Clone()).ToList();
	}

	[JsonIgnore] public AIModel ChatModelOverride { get => Find (ChatModelID); set => ChatModelID = value?.ID; }
	[JsonIgnore] public AIModel ManualCompletionModelOverride { get => Find (ManualCompletionModelID); set => ManualCompletionModelID = value?.ID; }
	[JsonIgnore] public AIModel AutomaticCompletionModelOverride { get => Find (AutomaticCompletionModelID); set => AutomaticCompletionModelID = value?.ID; }

	/// <summary>The model for each task: the one picked, else the known provider's default, else the first.</summary>
	[JsonIgnore] public AIModel ChatModel => ChatModelOverride ?? Default (KnownProvider.DefaultChatModel);
	[JsonIgnore] public AIModel ManualCompletionModel => ManualCompletionModelOverride ?? Default (KnownProvider.DefaultManualCompletionModel);
	[JsonIgnore] public AIModel AutomaticCompletionModel => AutomaticCompletionModelOverride ?? Default (KnownProvider.DefaultAutomaticCompletionModel);

	/// <summary>The name shown to the user: the known provider's, with the endpoint's host or the Azure resource.</summary>
	[JsonIgnore]
	public string FriendlyName => KnownProvider switch
	{
		AIKnownProvider.CustomOpenAI or AIKnownProvider.CustomAnthropic when Uri.TryCreate (CustomEndpoint, UriKind.Absolute, out var uri) =>
			$"{KnownProvider.Name} ({uri.Authority})",
		AIKnownProvider.AzureOpenAI when !string.IsNullOrWhiteSpace (AzureResource) => $"{KnownProvider.Name} ({AzureResource})",
		_ => KnownProvider.Name
	};

	/// <summary>Identifies the provider among the user's (and names it in the last-used settings).</summary>
	[JsonIgnore] public string ID => FriendlyName;

	/// <summary>True when a key is set (whether the provider accepts it is known only on use). Copilot signs in instead.</summary>
	[JsonIgnore] public bool HasApiKeyPrimaFacie => KnownProvider is AIKnownProvider.CopilotProvider || !string.IsNullOrWhiteSpace (ApiKey);

	public IChatClient GetChatClient () => KnownProvider.GetChatClient (this);

	/// <summary>
	/// Changes (by Equals) whenever a setting that the Copilot process starts with changes: the host and the
	/// stored sign-in token. A running process is restarted when it no longer matches.
	/// </summary>
	public object GetCopilotConfigVersionToken () => (GitHubHost, CopilotOAuth.GetStoredToken());

	public override string ToString () => FriendlyName;

	AIModel Find (string id) => id == null ? null : Models.FirstOrDefault (m => m.ID == id);

	AIModel Default (AIModel knownDefault) => Find (knownDefault?.ID) ?? Models.FirstOrDefault();

	/// <summary>Writes a known provider as its type's name (OpenRouter, CustomOpenAI, …).</summary>
	class KnownProviderConverter : JsonConverter<AIKnownProvider>
	{
		public override AIKnownProvider Read (ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
		{
			var name = reader.GetString();
			return AIKnownProvider.All.FirstOrDefault (k => k.GetType().Name == name) ?? throw new JsonException ($"Unknown AI provider '{name}'.");
		}

		public override void Write (Utf8JsonWriter writer, AIKnownProvider value, JsonSerializerOptions options) =>
			writer.WriteStringValue (value.GetType().Name);
	}
}
