using System.Collections.Concurrent;

namespace LINQPad;

/// <summary>A tool of the program that a model may call: a delegate with a name and description.</summary>
public class ToolDefinition
{
	public string Name { get; set; }
	public string Description { get; set; }
	public Delegate Function { get; set; }
	/// <summary>True when the user must approve each call.</summary>
	public bool NeedsApproval { get; set; }
	/// <summary>Runs a call where the tool must run (e.g. on the UI thread); null to run it in place.</summary>
	public Func<Func<Task<object>>, Task<object>> Marshaler { get; set; }

	/// <summary>The approval request for a call of this tool with the given JSON arguments.</summary>
	public virtual ToolApprovalRequest BuildApprovalRequestFor (string argsJson, string toolCallId, IList<ToolDefinition> inputTools) =>
		new ("custom-tool", toolCallId, Name, argsJson: argsJson, inputTools: inputTools);
}

/// <summary>
/// What an agent asks permission for: its kind ("shell", "write", "read", "mcp", "url", "custom-tool"), the call,
/// and the thing it acts on. Reads and writes inside a safe folder and calls of tools that need no approval pass
/// without asking.
/// </summary>
public class ToolApprovalRequest
{
	readonly string _toolName, _detail, _command, _fileName, _url;
	readonly IList<ToolDefinition> _inputTools;

	public string Kind { get; }
	public string ToolCallId { get; }
	public string Intention { get; }
	public string ArgsJson { get; }
	public string ServerName { get; }
	public string AgentName { get; set; }
	public string RequestingContext { get; set; }

	public ToolApprovalRequest (string kind, string toolCallId = null, string toolName = null, string detail = null, string command = null,
		string intention = null, string fileName = null, string argsJson = null, string serverName = null, string url = null,
		IList<ToolDefinition> inputTools = null)
	{
		Kind = kind;
		ToolCallId = toolCallId;
		(_toolName, _detail, _command, Intention, _fileName, ArgsJson, ServerName, _url, _inputTools) =
			(toolName, detail, command, intention, fileName, argsJson, serverName, url, inputTools);
	}

	public string ToolName => _toolName ?? Kind;

	/// <summary>What the call acts on: the path, command, URL or arguments.</summary>
	public string Detail => _detail ?? _command ?? _url ?? ArgsJson;

	public string Verb => Kind switch
	{
		"shell" => "Running",
		"write" => "Writing",
		"read" => "Reading",
		"url" => "Fetching",
		_ => "Calling " + ToolName
	};

	/// <summary>False for what can't do harm: reading or writing under a safe folder, or a tool that needs no approval.</summary>
	public bool RequiresApproval (Func<string, bool> isSafePath) => Kind switch
	{
		"read" => !isSafePath (_detail),
		"write" => !isSafePath (_fileName ?? _detail),
		"custom-tool" => _inputTools?.FirstOrDefault (t => t.Name == _toolName) is not { NeedsApproval: false },
		_ => true
	};
}

/// <summary>The user's answer to an approval request; InputError when the call's input was refused as invalid.</summary>
public record ApprovalOutcome (bool Approved, string InputError = null)
{
	public static readonly ApprovalOutcome Approve = new (true);
}

/// <summary>
/// The approval answers per tool call id. The agent's permission step records them (asking the user where
/// needed); the tool, when it runs, takes its call's answer out.
/// </summary>
public class ToolCallLedger
{
	readonly ConcurrentDictionary<string, ApprovalOutcome> _outcomes = new();
	readonly Func<ToolApprovalRequest, Task<ApprovalOutcome>> _askUser;

	public ToolCallLedger (Func<ToolApprovalRequest, Task<ApprovalOutcome>> askUser) => _askUser = askUser;

	public void Record (string toolCallId, ApprovalOutcome outcome)
	{
		if (toolCallId != null) _outcomes[toolCallId] = outcome;
	}

	/// <summary>Asks the user and records the answer.</summary>
	public async Task<ApprovalOutcome> ApproveAsync (ToolApprovalRequest request)
	{
		var outcome = await _askUser (request).ConfigureAwait (false);
		Record (request.ToolCallId, outcome);
		return outcome;
	}

	/// <summary>Takes out the answer recorded for the call; null when there is none.</summary>
	public ApprovalOutcome Consume (string toolCallId) =>
		toolCallId != null && _outcomes.TryRemove (toolCallId, out var outcome) ? outcome : null;
}

/// <summary>Describes a tool's failure for the model.</summary>
public static class ToolFault
{
	/// <summary>The innermost message; with includeType, led by the exception's type name.</summary>
	public static string Classify (Exception ex, bool includeType)
	{
		var b = ex.GetBaseException();
		if (b is OperationCanceledException) return "The tool call was cancelled.";
		return includeType ? b.GetType().Name + ": " + b.Message : b.Message;
	}
}
