/*
 * Keeps one client process for the coding assistant service and serves sign-in status, premium
 * quota, model lists and chat clients from it. Every call first goes through GetClientAsync. Under
 * a one-at-a-time lock, it reuses the cached client while the connection is still open and the
 * provider's config version token has not changed; otherwise it disposes that client and starts a
 * new one. The new process gets a copy of the current environment with the temp, home, host and
 * proxy variables overridden. Model listing builds AIModel entries, then tries to add relative
 * prices from a second listing call, and sorts by ID.
 */
using System.Collections;
using System.Diagnostics;
using LINQPad.AI;
using LINQPad.Web;
using LINQPad.Uncapsulator;
using GitHub.Copilot;
using GitHub.Copilot.Rpc;
using Environment = System.Environment;

namespace LINQPad.Copilot;

/// <summary>
/// Manages a shared <see cref="CopilotClient"/> process. Handles process startup,
/// lifecycle, and error wrapping.
/// </summary>
public class Copilot : ICopilot
{
	// Temp folder lives within LINQPad's user temp path.
	internal static readonly string TempFolder = Path.Combine(Settings.TempFolder, "copilot-temp");

	internal static string SessionsFolder
	{
		get
		{
			// Prefers the sessions folder under TempFolderBase when it already exists and
			// otherwise falls back to TempFolder; neither folder is created here.
			var basePath = Path.Combine(Settings.TempFolderBase, "copilot-sessions");

			if (!Directory.Exists(basePath))
				return Path.Combine(Settings.TempFolder, "copilot-sessions");

			return basePath;
		}
	}

	readonly string? _nativeRuntimePath;

	string? ICopilot.NativeRuntimePath => _nativeRuntimePath;

	// Cached client — reused until the config changes or the connection drops.
	readonly SemaphoreSlim _clientLock = new(1, 1);
	CopilotClient? _cachedClient;
	object? _cachedClientVersionToken;

	/// <summary>
	/// Static, so it is shared by all instances: only the first constructed instance schedules
	/// CleanupAsync.
	/// </summary>
	static bool _cleanedUp;

	public Copilot(string? nativeRuntimePath)
	{
		_nativeRuntimePath = nativeRuntimePath;

		if (!_cleanedUp)
		{
			_cleanedUp = true;

			Task.Run(CleanupAsync);
		}
	}

	async Task CleanupAsync()
	{
	}

	/// <summary>
	/// Write session events.jsonl files in Debug=true mode to verify streaming events.
	/// </summary>
	public List<string> SmokeTestWriteSessionEventsFile()
	{
		return CopilotChatClientSmokeTester.Run();
	}

	// ── Chat client ─────────────────────────────────────────────

	IChatClient ICopilot.GetChatClient(AIProvider provider)
		=> new CopilotChatClient(this, provider);

	// ── Public API ──────────────────────────────────────────────

	async Task<CopilotAuthStatus> ICopilot.GetAuthStatusAsync(AIProvider provider)
	{
		var client = await GetClientAsync(provider).EnhanceCopilotErrors().CAF();
		var result = await client.GetAuthStatusAsync().EnhanceCopilotErrors().CAF();
		return new CopilotAuthStatus(result.IsAuthenticated, result.AuthType, result.Login, result.StatusMessage);
	}

	async Task<CopilotQuotaInfo?> ICopilot.GetQuotaAsync(AIProvider provider)
	{
		var client = await GetClientAsync(provider).EnhanceCopilotErrors().CAF();
		var token = CopilotOAuth.GetStoredToken();

		var quota = await client.Rpc.Account.GetQuotaAsync(token).EnhanceCopilotErrors().CAF();

		// Only the "premium_interactions" snapshot is read; when the service reports no such
		// entry, the result is null.
		if (quota.QuotaSnapshots.TryGetValue("premium_interactions", out var premium))
		{
			return new CopilotQuotaInfo(
				premium.EntitlementRequests,
				premium.UsedRequests,
				premium.RemainingPercentage,
				premium.Overage,
				premium.OverageAllowedWithExhaustedQuota,
				premium.ResetDate?.ToString("o"));
		}

		return null;
	}

	async Task<AIModel[]> ICopilot.GetModelsAsync(AIProvider provider)
	{
		var client = await GetClientAsync(provider).EnhanceCopilotErrors().CAF();
		var modelInfos = await client.ListModelsAsync().EnhanceCopilotErrors().CAF();

		var models = modelInfos
			.Select((m, i) =>
			{
				// OriginalIndex records the service's order, because the returned array is
				// re-sorted by ID.
				var model = new AIModel
				{
					ID = m.Id,
					Name = m.Name ?? m.Id,
					Predefined = true,
					SupportsTemperature = true,
					OriginalIndex = i
				};

				// Map from Copilot model capabilities to LINQPad model limits
				if (m.Capabilities?.Limits is { MaxContextWindowTokens: > 0 } limits)
					model.ContextWindowLimit = limits.MaxContextWindowTokens;

				// Reasoning hints are enabled only when the model reports effort support and lists
				// at least two levels, stored comma-joined, e.g. ["low","high"] becomes
				// "low,high".
				if (m.Capabilities?.Supports?.ReasoningEffort == true
					&& m.SupportedReasoningEfforts is { Count: >= 2 })
				{
					model.SupportsReasoningHints = true;
					model.SupportedEffortLevels = string.Join(",", m.SupportedReasoningEfforts);
				}

				return model;
			})
			.ToArray();

		// Runs before sorting and writes PriceRatio into the same AIModel objects built above.
		await TryPopulatePriceRatiosAsync(client, models).OnAnyError().CAF();

		return models.OrderBy(m => m.ID, StringComparer.OrdinalIgnoreCase).ToArray();
	}

	/// <summary>
	/// Fetches per-token pricing for each Copilot model via the
	/// <c>models.list</c> RPC and, when present, populates the model's
	/// <see cref="AIModel.PriceRatio"/> as a relative metric (the most
	/// expensive priced model = 1.0). Models without pricing info keep <c>null</c>.
	/// </summary>
	static async Task TryPopulatePriceRatiosAsync(CopilotClient client, AIModel[] models)
	{
		var copilotModels = (await client.Rpc.Models.ListAsync().CAF())?.Models;
		if (copilotModels is null || copilotModels.Count == 0)
			return;

		var ratioById = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

		foreach (var cm in copilotModels)
		{
			var id = cm.Id;

			// Entries without an ID or without token prices are skipped.
			if (id is null || id.Length == 0 || cm.Billing?.TokenPrices is not { } p)
				continue;

			// A missing price counts as zero; a model is skipped only when both prices are zero or
			// less.
			var input  = p.InputPrice  ?? 0;
			var output = p.OutputPrice ?? 0;

			if (input <= 0 && output <= 0)
				continue;

			// Models with no positive chars-per-token default get no ratio, which also avoids
			// dividing by zero.
			if (ModelSpecifics.GetCharsPerTokenDefault(id) is not { } avgChars || avgChars <= 0)
				continue;

			// Example: input 2, output 8, avgChars 4 gives (6 + 8) / 4 = 3.5.
			ratioById[id] = (3 * input + output) / avgChars;
		}

		if (ratioById.Count == 0)
			return;

		// Ratios are scaled by the largest raw value, so the priciest model gets 1.0; e.g. 3.5
		// against a max of 7 gives 0.5.
		var maxDollarsPerK = ratioById.Values.Max();

		if (maxDollarsPerK <= 0)
			return;

		// IDs match case-insensitively, and models with no entry keep their existing PriceRatio.
		foreach (var m in models)
			if (m.ID is { } id && ratioById.TryGetValue(id, out var raw))
				m.PriceRatio = raw / maxDollarsPerK;
	}

	async Task<string[]> ICopilot.TestAsync(AIProvider provider)
	{
		var client = await GetClientAsync(provider).EnhanceCopilotErrors().CAF();
		var modelInfos = await client.ListModelsAsync().EnhanceCopilotErrors().CAF();
		// Returns the raw names, without the ID fallback that GetModelsAsync applies.
		return modelInfos.Select(m => m.Name).ToArray();
	}

	// ── Client lifecycle ────────────────────────────────────────

	internal async Task<CopilotClient> GetClientAsync(AIProvider provider, CancellationToken cancelToken = default)
	{
		// Serialises callers so concurrent requests can't start two processes; cancelToken cancels
		// only the wait and the startup.
		await _clientLock.WaitAsync(cancelToken).CAF();

		try
		{
			// Compared with Equals, so two null tokens count as unchanged.
			var configVersionToken = provider.GetCopilotConfigVersionToken();

			// Reuse cached client if config hasn't changed and process is still alive.
			if (_cachedClient != null && IsClientConnected(_cachedClient) && Equals(configVersionToken, _cachedClientVersionToken))
				return _cachedClient;

			// Config changed or process died — tear down old client
			if (_cachedClient != null)
			{
				// Disposal errors are ignored, and the field is cleared so a failed restart never
				// leaves a disposed client cached.
				try { await _cachedClient.DisposeAsync().CAF(); }
				catch { /* client may have already exited */ }

				_cachedClient = null;
			}

			Directory.CreateDirectory(TempFolder);

			// Build environment with TEMP/TMP redirected to our temp folder
			var env = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

			// Keys are case-insensitive, so the overrides below replace the inherited variable
			// whatever its casing.
			foreach (DictionaryEntry de in Environment.GetEnvironmentVariables())
				env[(string)de.Key] = (string?)de.Value;

			env["TEMP"] = TempFolder;
			env["TMP"] = TempFolder;
			env["COPILOT_HOME"] = SessionsFolder;

			// Propagate GitHub Enterprise host to the copilot CLI process if configured.
			var githubHost = provider.GitHubHost;

			if (githubHost is { Length: > 0 })
				env["GH_HOST"] = githubHost;

			// Proxy variables are applied last and override any earlier entry with the same key.
			foreach (var (key, value) in ProxyOptions.Instance.GetNodeProxyEnv())
				env[key] = value;

			var options = new CopilotClientOptions
			{
				Connection = RuntimeConnection.ForStdio(_nativeRuntimePath),
				GitHubToken = CopilotOAuth.GetStoredToken(),
				UseLoggedInUser = false,
				Environment = env
			};

			var client = new CopilotClient(options);

			// Wrap in Task.Run to avoid a sync context deadlock during startup.
			try { await Task.Run(() => client.StartAsync(cancelToken)).CAF(); }
			catch
			{
				try { await client.DisposeAsync().CAF(); }
				catch { /* client may have already exited */ }
				throw;
			}

			// The client and token are cached only after StartAsync succeeds; if it throws,
			// nothing is cached and the lock is still released.
			_cachedClient = client;
			_cachedClientVersionToken = configVersionToken;

			return client;
		}
		finally
		{
			_clientLock.Release();
		}
	}

	/// <summary>
	/// Check whether the underlying JSON-RPC connection is still alive.
	/// </summary>
	static bool IsClientConnected(CopilotClient client)
	{
		try
		{
			// Any exception, a missing Rpc, or a finished inner completion task counts as
			// disconnected.
			var rpc = client.Rpc;
			if (rpc is null)
				return false;

			// Uncapsulate reaches the private _rpc field to read its Completion task; the
			// connection is treated as alive only while that task is pending.
			Task? completion = rpc.Uncapsulate()._rpc.Completion;
			return completion is { IsCompleted: false };
		}
		catch
		{
			return false;
		}
	}
}
