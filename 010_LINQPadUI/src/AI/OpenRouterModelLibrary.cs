using System.Net.Http;
using System.Net.Http.Json;
using LINQPad.AI;

namespace LINQPad.UI.AI;

/// <summary>
/// OpenRouter's list of models (GET {endpoint}/models), read once per session. The endpoint is the OpenRouter provider's
/// as the settings give it (its custom endpoint, else OpenRouter's own).
/// </summary>
static class OpenRouterModelLibrary
{
	public record TopProvider (int? context_length, int? max_completion_tokens);

	public record ModelData (string id, string name, int? context_length, TopProvider top_provider, string[] supported_parameters)
	{
		public string[] supported_parameters { get; init; } = supported_parameters ?? [];
	}

	record ModelList (ModelData[] data);

	static Task<ModelData[]> _data;

	public static Task<ModelData[]> GetDataAsync () => _data is { IsFaulted: false, IsCanceled: false } ? _data : _data = FetchAsync();

	static async Task<ModelData[]> FetchAsync ()
	{
		var provider = AISettings.Instance.Providers.FirstOrDefault (p => p.KnownProvider is AIKnownProvider.OpenRouter);
		var endpoint = (string.IsNullOrWhiteSpace (provider?.CustomEndpoint) ? AIKnownProvider.OpenRouter.Instance.DefaultEndpoint : provider.CustomEndpoint).TrimEnd ('/');
		using var client = new HttpClient();
		return (await client.GetFromJsonAsync<ModelList> (endpoint + "/models").ConfigureAwait (false))?.data ?? [];
	}
}
