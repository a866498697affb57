// Stands in for the GitHub Copilot SDK's CopilotSession and its configuration types (SessionConfig,
// ResumeSessionConfig, SystemMessageConfig, ToolSearchConfig, MessageOptions, ToolInvocation). A session is a
// conversation held by the Copilot CLI; as no client connects here, none is ever created, and its calls fail.
using Microsoft.Extensions.AI;

namespace GitHub.Copilot;

public class SessionConfig
{
	public string SessionId { get; set; }
	public string Model { get; set; }
	public bool Streaming { get; set; }
	public string ClientName { get; set; }
	public string ConfigDirectory { get; set; }
	public Func<PermissionRequest, PermissionInvocation, Task<PermissionDecision>> OnPermissionRequest { get; set; }
	public SystemMessageConfig SystemMessage { get; set; }
	public ToolSearchConfig ToolSearch { get; set; }
	public List<AIFunctionDeclaration> Tools { get; set; }
	public List<string> AvailableTools { get; set; }
	public string ReasoningEffort { get; set; }
}

public class ResumeSessionConfig
{
	public string Model { get; set; }
	public bool Streaming { get; set; }
	public string ClientName { get; set; }
	public string ConfigDirectory { get; set; }
	public Func<PermissionRequest, PermissionInvocation, Task<PermissionDecision>> OnPermissionRequest { get; set; }
	public SystemMessageConfig SystemMessage { get; set; }
	public ToolSearchConfig ToolSearch { get; set; }
	public List<AIFunctionDeclaration> Tools { get; set; }
	public List<string> AvailableTools { get; set; }
	public string ReasoningEffort { get; set; }
}

public enum SystemMessageMode { Append, Replace }

public class SystemMessageConfig
{
	public SystemMessageMode Mode { get; set; }
	public string Content { get; set; }
}

public class ToolSearchConfig
{
	public bool Enabled { get; set; }
}

public class MessageOptions
{
	public string Prompt { get; set; }
}

/// <summary>The tool call that the CLI asks the host to run (put into a tool's argument context).</summary>
public class ToolInvocation
{
	public string ToolCallId { get; set; }
}

public class CopilotSession : IAsyncDisposable
{
	CopilotSession () { }

	public string SessionId { get; private set; }

	public Task<IReadOnlyList<SessionEvent>> GetEventsAsync (CancellationToken cancellationToken = default) =>
		Task.FromException<IReadOnlyList<SessionEvent>> (CopilotClient.NotConnected());

	public IDisposable On<T> (Action<T> handler) where T : SessionEvent => throw CopilotClient.NotConnected();

	public Task SendAsync (MessageOptions options, CancellationToken cancellationToken = default) => Task.FromException (CopilotClient.NotConnected());

	public Task AbortAsync (CancellationToken cancellationToken = default) => Task.FromException (CopilotClient.NotConnected());

	public ValueTask DisposeAsync () => default;
}
