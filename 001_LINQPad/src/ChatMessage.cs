using LINQPad.AI;

namespace LINQPad;

/// <summary>
/// One message of a chat with an AI model (also one streamed chunk of a reply). An assistant message may carry
/// the tool calls that it made; ToolCompletions is null when it made none.
/// </summary>
public class ChatMessage
{
	public RoleKind Role { get; }
	public string Text { get; }
	public ToolCompletion[] ToolCompletions { get; set; }

	public ChatMessage (RoleKind role, string text) => (Role, Text) = (role, text);

	public override string ToString () => Role + ": " + Text;
}

/// <summary>A tool call that the model made, with its arguments and what it gave back.</summary>
public class ToolCompletion
{
	public string ID { get; }
	public string ToolName { get; }
	public object Arguments { get; }
	public bool Success { get; }
	public string Result { get; }

	public ToolCompletion (string id, string toolName, object arguments, bool success, string result) =>
		(ID, ToolName, Arguments, Success, Result) = (id, toolName, arguments, success, result);
}
