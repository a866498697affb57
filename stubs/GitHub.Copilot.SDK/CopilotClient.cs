// Stands in for the GitHub Copilot SDK's CopilotClient (with CopilotClientOptions, RuntimeConnection and the
// auth-status and model-list results), which starts the Copilot CLI process and talks JSON-RPC to it over stdio.
// No CLI is driven here: StartAsync fails with a clear message, so no client is ever connected, and the calls
// that need a connection fail the same way. Nothing is answered in the service's place.
using GitHub.Copilot.Rpc;

namespace GitHub.Copilot;

public class CopilotClientOptions
{
	public RuntimeConnection Connection { get; set; }
	public string GitHubToken { get; set; }
	public bool UseLoggedInUser { get; set; }
	public IDictionary<string, string> Environment { get; set; }
}

/// <summary>How the client reaches the CLI: over stdio of the CLI program at the given path.</summary>
public class RuntimeConnection
{
	public string CliPath { get; private init; }

	public static RuntimeConnection ForStdio (string cliPath) => new() { CliPath = cliPath };
}

public class CopilotClient : IAsyncDisposable
{
	readonly CopilotClientOptions _options;

	public CopilotClient (CopilotClientOptions options) => _options = options;

	/// <summary>The JSON-RPC surface of a started client; null while none is connected (always, here).</summary>
	public ServerRpc Rpc => null;

	public Task StartAsync (CancellationToken cancellationToken = default) =>
		Task.FromException (new InvalidOperationException (
			$"The Copilot CLI ('{_options?.Connection?.CliPath}') cannot be started: this build has only a stand-in for the " +
			"GitHub Copilot SDK, which runs no Copilot CLI and has no GitHub sign-in."));

	/// <summary>Without a CLI nobody is signed in.</summary>
	public Task<GetAuthStatusResponse> GetAuthStatusAsync (CancellationToken cancellationToken = default) =>
		Task.FromResult (new GetAuthStatusResponse { IsAuthenticated = false, StatusMessage = "Not signed in: no Copilot CLI is available." });

	public Task<List<ModelInfo>> ListModelsAsync (CancellationToken cancellationToken = default) => Task.FromException<List<ModelInfo>> (NotConnected());

	public Task<CopilotSession> CreateSessionAsync (SessionConfig config, CancellationToken cancellationToken = default) =>
		Task.FromException<CopilotSession> (NotConnected());

	public Task<CopilotSession> ResumeSessionAsync (string sessionId, ResumeSessionConfig config, CancellationToken cancellationToken = default) =>
		Task.FromException<CopilotSession> (NotConnected());

	public ValueTask DisposeAsync () => default;

	internal static InvalidOperationException NotConnected () => new ("The Copilot client is not connected (no Copilot CLI is available).");
}

public class GetAuthStatusResponse
{
	public bool IsAuthenticated { get; set; }
	public string AuthType { get; set; }
	public string Login { get; set; }
	public string StatusMessage { get; set; }
}

public class ModelInfo
{
	public string Id { get; set; }
	public string Name { get; set; }
	public ModelCapabilities Capabilities { get; set; }
	public List<string> SupportedReasoningEfforts { get; set; }
}

public class ModelCapabilities
{
	public ModelLimits Limits { get; set; }
	public ModelSupports Supports { get; set; }
}

public class ModelLimits
{
	public int MaxContextWindowTokens { get; set; }
}

public class ModelSupports
{
	public bool? ReasoningEffort { get; set; }
}
