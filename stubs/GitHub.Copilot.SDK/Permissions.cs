// Stands in for the GitHub Copilot SDK's permission types: the requests the Copilot CLI sends before it runs a
// shell command, writes or reads a file, calls an MCP or custom tool or fetches a URL, and the host's decision.
namespace GitHub.Copilot;

public abstract class PermissionRequest
{
	public string Kind { get; set; }
	public string ToolCallId { get; set; }
}

public class PermissionRequestShell : PermissionRequest
{
	public string FullCommandText { get; set; }
	public string Intention { get; set; }
}

public class PermissionRequestWrite : PermissionRequest
{
	public string FileName { get; set; }
	public string Intention { get; set; }
}

public class PermissionRequestRead : PermissionRequest
{
	public string Path { get; set; }
	public string Intention { get; set; }
}

public class PermissionRequestMcp : PermissionRequest
{
	public string ServerName { get; set; }
	public string ToolName { get; set; }
	public object Args { get; set; }
}

public class PermissionRequestUrl : PermissionRequest
{
	public string Url { get; set; }
	public string Intention { get; set; }
}

public class PermissionRequestCustomTool : PermissionRequest
{
	public string ToolName { get; set; }
	public object Args { get; set; }
}

public class PermissionInvocation
{
	public string SessionId { get; set; }
}

public class PermissionDecision
{
	public string Kind { get; private init; }

	public static PermissionDecision ApproveOnce () => new() { Kind = "approve-once" };
	public static PermissionDecision UserNotAvailable () => new() { Kind = "denied-no-approval-rule-and-could-not-request-from-user" };
}
