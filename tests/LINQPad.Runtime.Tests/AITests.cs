using System.Text;
using System.Text.Json.Nodes;
using LINQPad.AI;
using Xunit;

namespace LINQPad.Runtime.Tests;

/// <summary>
/// The AI providers' settings and chat clients, called directly: the features they serve need a Premium edition,
/// which no one has here. The chats go to the stand-in model server (stubs/ModelServer) on 127.0.0.1.
/// </summary>
[Collection ("SpecialFolders")]
public class AITests
{
	[Fact]
	public void Providers_are_added_changed_removed_saved_and_reloaded ()
	{
		var oldFolder = SpecialFolders.UserDataLINQPad;
		SpecialFolders.UserDataLINQPad = Path.Combine (Path.GetTempPath(), "lp-ai-tests", Guid.NewGuid().ToString ("N"));
		try
		{
			var settings = AISettings.Instance = new AISettings();
			var openRouter = new AIProvider (AIKnownProvider.OpenRouter.Instance) { ApiKey = "or-key" };
			var anthropic = new AIProvider (AIKnownProvider.Anthropic.Instance);
			var custom = new AIProvider (AIKnownProvider.CustomOpenAI.Instance) { CustomEndpoint = "http://127.0.0.1:9/v1", Protocol = "Responses" };
			settings.Providers.AddRange ([openRouter, anthropic, custom]);
			Assert.False (anthropic.HasApiKeyPrimaFacie);

			// Change: a key, a model picked for chat, a model hidden, a model and headers added to the custom provider.
			anthropic.ApiKey = "an-key";
			anthropic.ChatModelOverride = anthropic.Models.Single (m => m.ID == "claude-haiku-4-5");
			anthropic.Models.Single (m => m.ID == "claude-opus-4-1").Visible = false;
			custom.Models.Add (new AIModel { ID = "local-model" });
			custom.AdditionalHeaders = "X-Team: blue";
			settings.Providers.Remove (openRouter);
			settings.Save();

			AISettings.Instance = null;
			var reloaded = AISettings.Instance;
			Assert.NotSame (settings, reloaded);
			Assert.Equal (["Anthropic", "Custom OpenAI (127.0.0.1:9)"], reloaded.Providers.Select (p => p.ID));
			var (anthropic2, custom2) = (reloaded.Providers[0], reloaded.Providers[1]);
			Assert.Same (AIKnownProvider.Anthropic.Instance, anthropic2.KnownProvider);
			Assert.Equal ("an-key", anthropic2.ApiKey);
			Assert.Same (anthropic2.Models.Single (m => m.ID == "claude-haiku-4-5"), anthropic2.ChatModel);
			Assert.Equal ("claude-sonnet-4-5", anthropic2.ManualCompletionModel.ID);
			Assert.False (anthropic2.Models.Single (m => m.ID == "claude-opus-4-1").Visible);
			Assert.Equal (("Responses", "X-Team: blue"), (custom2.Protocol, custom2.AdditionalHeaders));
			Assert.Same (custom2.Models.Single(), custom2.ChatModel);
			Assert.True (reloaded.IsActive());
			Assert.Equal (settings.ToJson(), reloaded.ToJson());
		}
		finally
		{
			AISettings.Instance = null;
			try { Directory.Delete (SpecialFolders.UserDataLINQPad, true); } catch { }
			SpecialFolders.UserDataLINQPad = oldFolder;
		}
	}

	public static TheoryData<string, string, string, string> Protocols => new()
	{
		// known provider, protocol, the path asked for, the header that carries the key: its value
		{ nameof (AIKnownProvider.OpenAI), null, "/v1/chat/completions", "Authorization: Bearer key" },
		{ nameof (AIKnownProvider.OpenRouter), null, "/v1/chat/completions", "Authorization: Bearer key" },
		{ nameof (AIKnownProvider.AzureOpenAI), null, "/openai/deployments/dep-1/chat/completions?api-version=2024-10-21", "api-key: key" },
		{ nameof (AIKnownProvider.CustomOpenAI), "Responses", "/v1/responses", "X-Auth: key" },
		{ nameof (AIKnownProvider.Anthropic), null, "/v1/messages", "x-api-key: key" },
		{ nameof (AIKnownProvider.CustomAnthropic), null, "/v1/messages", "X-Auth: key" },
	};

	[Theory, MemberData (nameof (Protocols))]
	public async Task A_chat_request_carries_the_settings_and_the_streamed_reply_is_assembled (string kind, string protocol, string path, string authHeader)
	{
		using var server = new ModelServer.ModelServer (ModelServer.ModelServer.FreePort());
		var known = AIKnownProvider.All.Single (k => k.GetType().Name == kind);
		var provider = new AIProvider (known)
		{
			ApiKey = "key", Protocol = protocol, AdditionalHeaders = "X-Trace: 42\nnot a header",
			AuthHeaderName = known is AIKnownProvider.CustomOpenAI or AIKnownProvider.CustomAnthropic ? "X-Auth" : null,
			CustomEndpoint = server.BaseAddress + (known is AIKnownProvider.AzureOpenAI ? "" : "v1"),
			AzureResource = "res", AzureDeployment = "dep-1",
		};
		// A custom provider's model is the user's; Anthropic's effort levels are thinking budgets.
		if (provider.Models.Count == 0)
			provider.Models.Add (new AIModel { ID = "custom-model", SupportsReasoningHints = true, SupportedEffortLevels = known.IsAnthropicProtocol ? "low=1024,high=4096" : "low,high" });
		var model = provider.ChatModel;
		var code = "```csharp\nConsole.WriteLine (\"" + kind + "\");\n```";
		var input = new ChatInput ([new (RoleKind.System, "Return the code."), new (RoleKind.User, "Please fix\n" + code + "\nThanks")], ReasoningEffort.Mid);

		var (answer, error, thinking) = await AskAsync (provider, model, input);

		Assert.Null (error);
		Assert.Equal (code, answer);
		var request = Assert.Single (server.Requests);
		Assert.Equal (path, request.PathAndQuery);
		var (name, value) = (authHeader.Split (": ")[0], authHeader.Split (": ")[1]);
		Assert.Equal (value, request.Headers[name]);
		Assert.Equal ("42", request.Headers["X-Trace"]);
		var body = JsonNode.Parse (request.Body);
		Assert.Equal (model.ID, (string)body["model"]);
		Assert.True ((bool)body["stream"]);
		// The effort asked for reaches the model in the protocol's terms, and its reasoning comes back as thinking.
		var effort = known.GetSupportedEffortLevels (model).GetModelEffort (ReasoningEffort.Mid).ApiValue;
		Assert.Equal ($"Reasoning with effort {effort}.", string.Concat (thinking.Select (t => t.Text)));
		Assert.All (thinking, t => Assert.True (t.FromModel));
	}

	[Fact]
	public async Task Settings_and_service_errors_come_back_as_response_errors ()
	{
		using var server = new ModelServer.ModelServer (ModelServer.ModelServer.FreePort());
		var input = new ChatInput ([new (RoleKind.User, "Hi")]);

		// A custom provider with no endpoint: nothing is sent.
		var noEndpoint = new AIProvider (AIKnownProvider.CustomAnthropic.Instance) { ApiKey = "key" };
		noEndpoint.Models.Add (new AIModel { ID = "m" });
		var (answer, error, _) = await AskAsync (noEndpoint, noEndpoint.ChatModel, input);
		Assert.Equal ("", answer);
		Assert.Equal ("Custom Anthropic has no endpoint: set one in the provider's settings.", error.Message);

		// The service refuses the request: its status and message are the error.
		var anthropic = new AIProvider (AIKnownProvider.Anthropic.Instance) { ApiKey = "key", CustomEndpoint = server.BaseAddress + "v1" };
		(_, error, _) = await AskAsync (anthropic, new AIModel { ID = "" }, input);
		Assert.Equal ("400 Bad Request: The request names no model.", error.Message);
		Assert.Single (server.Requests);

		// Nothing listens at the endpoint.
		var openAI = new AIProvider (AIKnownProvider.OpenAI.Instance) { ApiKey = "key", CustomEndpoint = $"http://127.0.0.1:{ModelServer.ModelServer.FreePort()}/v1" };
		(_, error, _) = await AskAsync (openAI, openAI.ChatModel, input);
		Assert.StartsWith ("Unable to reach 127.0.0.1:", error.Message);
	}

	static async Task<(string Answer, ResponseError Error, List<ThinkingProgress> Thinking)> AskAsync (AIProvider provider, AIModel model, ChatInput input)
	{
		var answer = new StringBuilder();
		var thinking = new List<ThinkingProgress>();
		await foreach (var item in provider.GetChatClient().GetChatStream (model, input, thinking: new Collector<ThinkingProgress> (thinking)))
		{
			if (item.Value is ResponseError error) return (answer.ToString(), error, thinking);
			answer.Append (((ChatMessage)item.Value).Text);
		}
		return (answer.ToString(), null, thinking);
	}

	/// <summary>Reports as they happen (Progress&lt;T&gt; would post them later).</summary>
	class Collector<T> (List<T> items) : IProgress<T>
	{
		public void Report (T value) { lock (items) items.Add (value); }
	}
}
