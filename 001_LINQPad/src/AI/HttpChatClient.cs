using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using LINQPad.SumTypes;
using LINQPad.Web;

namespace LINQPad.AI;

/// <summary>
/// A chat client that posts the chat as JSON to the provider's endpoint, with the key and headers its settings hold,
/// and reads the reply as it streams in (server-sent events). The protocol's subclass says where the request goes,
/// what it holds and what each event means.
/// </summary>
abstract class HttpChatClient : IChatClient
{
	protected readonly AIProvider Provider;

	protected HttpChatClient (AIProvider provider) => Provider = provider;

	/// <summary>The request's address (appended to the endpoint unless it already ends so); null with an error when the settings lack one.</summary>
	protected abstract string GetUri (out string error);

	/// <summary>The header that carries the key when the settings name none.</summary>
	protected abstract (string Name, string Value) GetDefaultAuthHeader (string apiKey);

	/// <summary>Headers that the protocol always sends.</summary>
	protected virtual IEnumerable<(string Name, string Value)> GetProtocolHeaders () => [];

	protected abstract JsonObject GetBody (AIModel model, ChatInput input);

	/// <summary>
	/// Reads one event: returns the reply's next text, a ResponseError, or null (nothing for the reply); reports
	/// the model's reasoning to thinking.
	/// </summary>
	protected abstract object ReadEvent (JsonNode data, IProgress<ThinkingProgress> thinking);

	/// <summary>The endpoint that the settings give (the custom one, else the known provider's), or an error.</summary>
	protected string GetEndpoint (string path, out string error)
	{
		var endpoint = string.IsNullOrWhiteSpace (Provider.CustomEndpoint) ? Provider.KnownProvider.DefaultEndpoint : Provider.CustomEndpoint.Trim();
		error = endpoint == null ? $"{Provider.FriendlyName} has no endpoint: set one in the provider's settings."
			: !Uri.TryCreate (endpoint, UriKind.Absolute, out _) ? $"The endpoint '{endpoint}' is not a valid address."
			: null;
		if (error != null) return null;
		endpoint = endpoint.TrimEnd ('/');
		return endpoint.EndsWith (path, StringComparison.OrdinalIgnoreCase) ? endpoint : endpoint + path;
	}

	/// <summary>The effort level that the provider lists for the model nearest to the one asked for, or null.</summary>
	protected ModelEffort GetEffortLevel (AIModel model, ChatInput input) =>
		input.ReasoningEffort is { } effort ? Provider.KnownProvider.GetSupportedEffortLevels (model).GetModelEffort (effort) : null;

	protected static JsonObject ToJson (ChatMessage message) =>
		new() { ["role"] = message.Role.ToString().ToLowerInvariant(), ["content"] = message.Text };

	/// <summary>Both protocols put an error's text at error.message.</summary>
	protected static string GetErrorMessage (JsonNode node) => (string)node?["error"]?["message"];

	HttpRequestMessage CreateRequest (AIModel model, ChatInput input, out string body, out string error)
	{
		body = null;
		var uri = GetUri (out error);
		if (error != null) return null;

		var request = new HttpRequestMessage (HttpMethod.Post, uri);
		var key = Provider.ApiKey?.Trim();
		if (!string.IsNullOrEmpty (key))
		{
			var (name, value) = string.IsNullOrWhiteSpace (Provider.AuthHeaderName) ? GetDefaultAuthHeader (key) : (Provider.AuthHeaderName.Trim(), key);
			request.Headers.TryAddWithoutValidation (name, value);
		}
		foreach (var (name, value) in GetProtocolHeaders())
			request.Headers.TryAddWithoutValidation (name, value);
		foreach (var line in (Provider.AdditionalHeaders ?? "").Split ('\n'))
			if (line.Split (':', 2) is [var name, var value] && name.Trim().Length > 0)
				request.Headers.TryAddWithoutValidation (name.Trim(), value.Trim());

		body = GetBody (model, input).ToJsonString();
		request.Content = new StringContent (body, Encoding.UTF8, "application/json");
		return request;
	}

	public async IAsyncEnumerable<Either<ChatMessage, ResponseError>> GetChatStream (AIModel model, ChatInput input,
		[EnumeratorCancellation] CancellationToken cancelToken = default, IProgress<ThinkingProgress> thinking = null, AILog log = null,
		IProgress<ToolCompletion> toolCompletion = null)
	{
		using var request = CreateRequest (model, input, out var body, out var error);
		if (error != null)
		{
			yield return new ResponseError (error);
			yield break;
		}
		log?.Log ("Request to " + request.RequestUri, body);

		HttpResponseMessage response = null;
		try
		{
			response = await WebHelper.GetHttpClient().SendAsync (request, HttpCompletionOption.ResponseHeadersRead, cancelToken).ConfigureAwait (false);
		}
		catch (HttpRequestException ex)
		{
			error = $"Unable to reach {request.RequestUri.Authority}: {ex.Message}";
		}
		if (error != null)
		{
			yield return new ResponseError (error);
			yield break;
		}

		using (response)
		{
			if (!response.IsSuccessStatusCode)
			{
				var text = await response.Content.ReadAsStringAsync (cancelToken).ConfigureAwait (false);
				yield return new ResponseError ($"{(int)response.StatusCode} {response.ReasonPhrase}: {GetErrorMessageFromBody (text)}");
				yield break;
			}

			using var reader = new StreamReader (await response.Content.ReadAsStreamAsync (cancelToken).ConfigureAwait (false));
			var data = new StringBuilder();
			// An event is its "data:" lines up to a blank line; "event:" names and ":" comments are not needed.
			while (true)
			{
				var line = await reader.ReadLineAsync (cancelToken).ConfigureAwait (false);
				if (!string.IsNullOrEmpty (line))
				{
					if (line.StartsWith ("data:")) data.Append (line.AsSpan (5).TrimStart());
					continue;
				}
				if (data.Length > 0 && data.ToString() != "[DONE]")
				{
					var item = ReadEvent (JsonNode.Parse (data.ToString()), thinking);
					if (item is string chunk && chunk.Length > 0)
						yield return new ChatMessage (RoleKind.Assistant, chunk);
					else if (item is ResponseError responseError)
					{
						log?.Log ("Error event", data.ToString());
						yield return responseError;
						yield break;
					}
				}
				data.Clear();
				if (line == null) yield break;
			}
		}
	}

	static string GetErrorMessageFromBody (string text)
	{
		try
		{
			return GetErrorMessage (JsonNode.Parse (text)) ?? text;
		}
		catch (System.Text.Json.JsonException)
		{
			return text;
		}
	}
}
