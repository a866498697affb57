using System.Text.Json.Nodes;

namespace LINQPad.AI;

/// <summary>Anthropic's Messages protocol (Anthropic and custom Anthropic-compatible endpoints).</summary>
class AnthropicChatClient (AIProvider provider) : HttpChatClient (provider)
{
	const string ApiVersion = "2023-06-01";

	/// <summary>The reply's length limit when the model states none (the protocol requires one).</summary>
	const int DefaultMaxTokens = 8192;

	protected override string GetUri (out string error) => GetEndpoint ("/messages", out error);

	protected override (string Name, string Value) GetDefaultAuthHeader (string apiKey) => ("x-api-key", apiKey);

	protected override IEnumerable<(string Name, string Value)> GetProtocolHeaders () => [("anthropic-version", ApiVersion)];

	protected override JsonObject GetBody (AIModel model, ChatInput input)
	{
		var maxTokens = model.OutputTokenLimit ?? DefaultMaxTokens;
		var body = new JsonObject { ["model"] = model.ID, ["stream"] = true };

		// The system message is a field of its own; the messages are the turns.
		var system = string.Join ("\n\n", input.Messages.Where (m => m.Role == RoleKind.System).Select (m => m.Text));
		if (system.Length > 0) body["system"] = system;
		body["messages"] = new JsonArray (input.Messages.Where (m => m.Role != RoleKind.System).Select (m => (JsonNode)ToJson (m)).ToArray());

		// The effort levels are thinking budgets, which must stay under the reply's limit.
		if (GetEffortLevel (model, input) is { } level && int.TryParse (level.ApiValue, out var budget))
		{
			body["thinking"] = new JsonObject { ["type"] = "enabled", ["budget_tokens"] = budget };
			maxTokens = Math.Max (maxTokens, budget + DefaultMaxTokens);
		}
		// Thinking takes no temperature.
		else if (model.SupportsTemperature && input.Temperature is { } temperature)
			body["temperature"] = temperature;

		body["max_tokens"] = maxTokens;
		return body;
	}

	protected override object ReadEvent (JsonNode data, IProgress<ThinkingProgress> thinking)
	{
		switch ((string)data["type"])
		{
			case "content_block_delta":
				var delta = data["delta"];
				if ((string)delta?["type"] == "thinking_delta") thinking?.Report (new ThinkingProgress ((string)delta["thinking"], true));
				return (string)delta?["text"];
			case "error":
				return new ResponseError (GetErrorMessage (data) ?? "The provider reported an error.");
			default:
				return null;
		}
	}
}
