// Stands in for the AI model services that the program's chat clients call: OpenAI-compatible chat completions
// (.../chat/completions, also Azure OpenAI's .../openai/deployments/{name}/chat/completions), OpenAI's responses
// protocol (.../responses) and Anthropic's messages protocol (.../messages). No model runs here: the answer is
// computed from the request. It is the fenced code block that the last user message holds (the one in the language
// that the system message asks for, as ```lang, when there are several), else that message itself. When the request asks for reasoning, the stand-in streams a reasoning note first, naming the effort asked
// for. The reply streams as server-sent events in each protocol's own shape. A request without a model or without
// messages gets the protocol's error. Each request is recorded (path, headers, body), so that a caller can see what
// was sent.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ModelServer;

public record ReceivedRequest (string Method, string PathAndQuery, IReadOnlyDictionary<string, string> Headers, string Body);

public sealed class ModelServer : IDisposable
{
	readonly HttpListener _listener = new();

	public string BaseAddress { get; }

	/// <summary>The requests received, in order.</summary>
	public ConcurrentQueue<ReceivedRequest> Requests { get; } = new();

	/// <summary>Writes a line for each request (e.g. to the console).</summary>
	public Action<string> Log { get; set; }

	/// <summary>A port of 127.0.0.1 that nothing listens on now.</summary>
	public static int FreePort ()
	{
		var listener = new System.Net.Sockets.TcpListener (IPAddress.Loopback, 0);
		listener.Start();
		var port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	public ModelServer (int port)
	{
		BaseAddress = $"http://127.0.0.1:{port}/";
		_listener.Prefixes.Add (BaseAddress);
		_listener.Start();
		_ = AcceptAsync();
	}

	async Task AcceptAsync ()
	{
		while (_listener.IsListening)
		{
			HttpListenerContext context;
			try { context = await _listener.GetContextAsync(); }
			catch (Exception) when (!_listener.IsListening) { return; }
			catch (HttpListenerException) { return; }
			_ = Task.Run (() => HandleAsync (context));
		}
	}

	async Task HandleAsync (HttpListenerContext context)
	{
		var request = context.Request;
		var response = context.Response;
		string body;
		using (var reader = new StreamReader (request.InputStream, Encoding.UTF8)) body = await reader.ReadToEndAsync();
		Requests.Enqueue (new (request.HttpMethod, request.Url.PathAndQuery,
			request.Headers.AllKeys.ToDictionary (k => k, k => request.Headers[k], StringComparer.OrdinalIgnoreCase), body));

		var path = request.Url.AbsolutePath.TrimEnd ('/');
		var protocol = path.EndsWith ("/chat/completions") ? Protocol.ChatCompletions
			: path.EndsWith ("/responses") ? Protocol.Responses
			: path.EndsWith ("/messages") ? Protocol.Messages
			: (Protocol?)null;
		try
		{
			if (request.HttpMethod != "POST" || protocol == null)
			{
				await SendErrorAsync (response, Protocol.ChatCompletions, 404, $"No such endpoint: {request.HttpMethod} {request.Url.AbsolutePath}");
				return;
			}
			JsonNode json;
			try { json = JsonNode.Parse (body); }
			catch (System.Text.Json.JsonException ex)
			{
				await SendErrorAsync (response, protocol.Value, 400, "The body is not JSON: " + ex.Message);
				return;
			}
			var model = (string)json?["model"];
			// Azure names the model by the deployment in the path.
			if (string.IsNullOrWhiteSpace (model) && path.Contains ("/openai/deployments/"))
				model = path.Split ('/')[^3];
			var messages = (json?[protocol == Protocol.Responses ? "input" : "messages"] as JsonArray) ?? [];
			var lastUserText = messages.LastOrDefault (m => (string)m?["role"] == "user") is { } last ? GetText (last["content"]) : null;
			var systemText = GetText (json?["system"]) ?? (string)json?["instructions"]
				?? string.Concat (messages.Where (m => (string)m?["role"] is "system" or "developer").Select (m => GetText (m["content"])));

			if (string.IsNullOrWhiteSpace (model))
				await SendErrorAsync (response, protocol.Value, 400, "The request names no model.");
			else if (lastUserText == null)
				await SendErrorAsync (response, protocol.Value, 400, "The request holds no user message.");
			else
			{
				Log?.Invoke ($"{request.HttpMethod} {request.Url.PathAndQuery} model={model} messages={messages.Count}");
				await StreamAsync (response, protocol.Value, model, GetEffort (json), GetAnswer (lastUserText, systemText));
			}
		}
		finally
		{
			response.Close();
		}
	}

	enum Protocol { ChatCompletions, Responses, Messages }

	/// <summary>A message's content: a string, or an array of parts whose text is joined.</summary>
	static string GetText (JsonNode content) => content is JsonArray parts
		? string.Concat (parts.Select (p => (string)p?["text"]))
		: (string)content;

	/// <summary>
	/// The fenced code block of the text (fences included) in a language that the system text asks for (```lang), else
	/// its first fenced block, else the text.
	/// </summary>
	static string GetAnswer (string text, string system)
	{
		var blocks = Regex.Matches (text, @"^```(\w*).*?^```[ \t]*$", RegexOptions.Singleline | RegexOptions.Multiline);
		var asked = Regex.Matches (system ?? "", @"```(\w+)").Select (m => m.Groups[1].Value).ToHashSet (StringComparer.OrdinalIgnoreCase);
		return (blocks.FirstOrDefault (b => asked.Contains (b.Groups[1].Value)) ?? blocks.FirstOrDefault())?.Value ?? text;
	}

	/// <summary>The effort that the request asks for (reasoning_effort, reasoning.effort or a thinking budget), or null.</summary>
	static string GetEffort (JsonNode json) =>
		(string)json["reasoning_effort"] ?? (string)json["reasoning"]?["effort"] ?? json["thinking"]?["budget_tokens"]?.ToJsonString();

	/// <summary>The answer in pieces of up to 8 characters, as a model streams tokens.</summary>
	static IEnumerable<string> Pieces (string text) => text.Chunk (8).Select (c => new string (c));

	static async Task StreamAsync (HttpListenerResponse response, Protocol protocol, string model, string effort, string answer)
	{
		response.ContentType = "text/event-stream";
		response.SendChunked = true;
		var reasoning = effort == null ? null : $"Reasoning with effort {effort}.";

		async Task Send (string eventName, JsonNode data)
		{
			var text = (eventName == null ? "" : $"event: {eventName}\n") + $"data: {data.ToJsonString()}\n\n";
			var bytes = Encoding.UTF8.GetBytes (text);
			await response.OutputStream.WriteAsync (bytes);
			await response.OutputStream.FlushAsync();
		}

		switch (protocol)
		{
			case Protocol.ChatCompletions:
				JsonObject Chunk (JsonObject delta, string finish = null) => new()
				{
					["id"] = "chatcmpl-standin", ["object"] = "chat.completion.chunk", ["model"] = model,
					["choices"] = new JsonArray (new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finish })
				};
				await Send (null, Chunk (new() { ["role"] = "assistant", ["content"] = "" }));
				if (reasoning != null) await Send (null, Chunk (new() { ["reasoning"] = reasoning }));
				foreach (var piece in Pieces (answer)) await Send (null, Chunk (new() { ["content"] = piece }));
				await Send (null, Chunk (new(), "stop"));
				var done = Encoding.UTF8.GetBytes ("data: [DONE]\n\n");
				await response.OutputStream.WriteAsync (done);
				break;

			case Protocol.Responses:
				await Send ("response.created", new JsonObject { ["type"] = "response.created", ["response"] = new JsonObject { ["model"] = model, ["status"] = "in_progress" } });
				if (reasoning != null)
					await Send ("response.reasoning_summary_text.delta", new JsonObject { ["type"] = "response.reasoning_summary_text.delta", ["delta"] = reasoning });
				foreach (var piece in Pieces (answer))
					await Send ("response.output_text.delta", new JsonObject { ["type"] = "response.output_text.delta", ["delta"] = piece });
				await Send ("response.completed", new JsonObject { ["type"] = "response.completed", ["response"] = new JsonObject { ["model"] = model, ["status"] = "completed" } });
				break;

			case Protocol.Messages:
				await Send ("message_start", new JsonObject { ["type"] = "message_start", ["message"] = new JsonObject { ["role"] = "assistant", ["model"] = model, ["content"] = new JsonArray() } });
				var index = 0;
				if (reasoning != null)
				{
					await Send ("content_block_start", new JsonObject { ["type"] = "content_block_start", ["index"] = index, ["content_block"] = new JsonObject { ["type"] = "thinking", ["thinking"] = "" } });
					await Send ("content_block_delta", new JsonObject { ["type"] = "content_block_delta", ["index"] = index, ["delta"] = new JsonObject { ["type"] = "thinking_delta", ["thinking"] = reasoning } });
					await Send ("content_block_stop", new JsonObject { ["type"] = "content_block_stop", ["index"] = index++ });
				}
				await Send ("content_block_start", new JsonObject { ["type"] = "content_block_start", ["index"] = index, ["content_block"] = new JsonObject { ["type"] = "text", ["text"] = "" } });
				foreach (var piece in Pieces (answer))
					await Send ("content_block_delta", new JsonObject { ["type"] = "content_block_delta", ["index"] = index, ["delta"] = new JsonObject { ["type"] = "text_delta", ["text"] = piece } });
				await Send ("content_block_stop", new JsonObject { ["type"] = "content_block_stop", ["index"] = index });
				await Send ("message_delta", new JsonObject { ["type"] = "message_delta", ["delta"] = new JsonObject { ["stop_reason"] = "end_turn" } });
				await Send ("message_stop", new JsonObject { ["type"] = "message_stop" });
				break;
		}
	}

	/// <summary>An error in the protocol's shape: error.message (Anthropic's also says "type": "error").</summary>
	static async Task SendErrorAsync (HttpListenerResponse response, Protocol protocol, int status, string message)
	{
		var error = new JsonObject { ["type"] = status == 404 ? "not_found_error" : "invalid_request_error", ["message"] = message };
		var body = protocol == Protocol.Messages ? new JsonObject { ["type"] = "error", ["error"] = error } : new JsonObject { ["error"] = error };
		response.StatusCode = status;
		response.ContentType = "application/json";
		var bytes = Encoding.UTF8.GetBytes (body.ToJsonString());
		await response.OutputStream.WriteAsync (bytes);
	}

	public void Dispose () => _listener.Close();
}
