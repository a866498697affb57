using System.Text.Json.Nodes;

namespace LINQPad.AI;

/// <summary>
/// The OpenAI protocol family: chat completions (OpenAI, OpenRouter, Azure OpenAI and custom endpoints), or the
/// responses protocol where a custom provider's settings choose it.
/// </summary>
class OpenAIChatClient (AIProvider provider) : HttpChatClient (provider)
{
	/// <summary>The Azure OpenAI API version sent when the settings give none.</summary>
	const string AzureApiVersion = "2024-10-21";

	bool IsAzure => Provider.KnownProvider is AIKnownProvider.AzureOpenAI;
	bool IsOpenRouter => Provider.KnownProvider is AIKnownProvider.OpenRouter;
	bool UsesResponses => Provider.KnownProvider is AIKnownProvider.CustomOpenAI && Provider.Protocol == "Responses";

	protected override string GetUri (out string error)
	{
		if (!IsAzure) return GetEndpoint (UsesResponses ? "/responses" : "/chat/completions", out error);

		// Azure: https://{resource}.openai.azure.com/openai/deployments/{deployment}/chat/completions?api-version=…
		error = string.IsNullOrWhiteSpace (Provider.AzureDeployment) ? "Azure OpenAI needs the deployment's name."
			: string.IsNullOrWhiteSpace (Provider.CustomEndpoint) && string.IsNullOrWhiteSpace (Provider.AzureResource) ? "Azure OpenAI needs the resource's name."
			: null;
		if (error != null) return null;
		var resource = string.IsNullOrWhiteSpace (Provider.CustomEndpoint) ? $"https://{Provider.AzureResource.Trim()}.openai.azure.com" : Provider.CustomEndpoint.Trim().TrimEnd ('/');
		var version = string.IsNullOrWhiteSpace (Provider.AzureApiVersion) ? AzureApiVersion : Provider.AzureApiVersion.Trim();
		return $"{resource}/openai/deployments/{Uri.EscapeDataString (Provider.AzureDeployment.Trim())}/chat/completions?api-version={Uri.EscapeDataString (version)}";
	}

	protected override (string Name, string Value) GetDefaultAuthHeader (string apiKey) =>
		IsAzure ? ("api-key", apiKey) : ("Authorization", apiKey.StartsWith ("Bearer ", StringComparison.OrdinalIgnoreCase) ? apiKey : "Bearer " + apiKey);

	protected override JsonObject GetBody (AIModel model, ChatInput input)
	{
		var body = new JsonObject { ["model"] = model.ID, ["stream"] = true };
		if (UsesResponses)
		{
			// The system message goes as instructions, the rest as input.
			var system = string.Join ("\n\n", input.Messages.Where (m => m.Role == RoleKind.System).Select (m => m.Text));
			if (system.Length > 0) body["instructions"] = system;
			body["input"] = new JsonArray (input.Messages.Where (m => m.Role != RoleKind.System).Select (m => (JsonNode)ToJson (m)).ToArray());
		}
		else
			body["messages"] = new JsonArray (input.Messages.Select (m => (JsonNode)ToJson (m)).ToArray());

		if (GetEffortLevel (model, input) is { } level)
		{
			if (UsesResponses || IsOpenRouter) body["reasoning"] = new JsonObject { ["effort"] = level.ApiValue };
			else body["reasoning_effort"] = level.ApiValue;
		}
		if (model.SupportsTemperature && input.Temperature is { } temperature) body["temperature"] = temperature;
		return body;
	}

	protected override object ReadEvent (JsonNode data, IProgress<ThinkingProgress> thinking)
	{
		if (GetErrorMessage (data) is { } message) return new ResponseError (message);

		if (UsesResponses)
			switch ((string)data["type"])
			{
				case "response.output_text.delta": return (string)data["delta"];
				case "response.reasoning_summary_text.delta": thinking?.Report (new ThinkingProgress ((string)data["delta"], true)); return null;
				case "response.failed": return new ResponseError (GetErrorMessage (data["response"]) ?? "The response failed.");
				case "error": return new ResponseError ((string)data["message"]);
				default: return null;
			}

		var delta = data["choices"]?[0]?["delta"];
		// OpenRouter streams the model's reasoning beside the content.
		if ((string)delta?["reasoning"] is { Length: > 0 } reasoning) thinking?.Report (new ThinkingProgress (reasoning, true));
		return (string)delta?["content"];
	}
}
