using LINQPad.AI;

namespace LINQPad;

/// <summary>
/// What a chat client is asked with: the transcript (an optional leading system message, then the turns), the
/// tools the model may call, how calls are approved, and the session state that a client keeps between turns.
/// </summary>
public class ChatInput
{
	public ChatInput (IList<ChatMessage> Messages, ReasoningEffort? ReasoningEffort = null, double? Temperature = null) =>
		(this.Messages, this.ReasoningEffort, this.Temperature) = (Messages, ReasoningEffort, Temperature);

	public IList<ChatMessage> Messages { get; set; }

	/// <summary>The client's state for this chat (e.g. the agent session to resume); the client sets and replaces it.</summary>
	public ChatSessionHolder SessionHolder { get; set; }

	/// <summary>The effort asked for, or null for the model's default.</summary>
	public ReasoningEffort? ReasoningEffort { get; set; }

	/// <summary>The sampling temperature, sent only to models that take one; null for the model's default.</summary>
	public double? Temperature { get; set; }

	/// <summary>True to let the model also use the agent's own tools (such as fetching a web page).</summary>
	public bool AllowNativeTools { get; set; }

	public IList<ToolDefinition> Tools { get; set; }

	/// <summary>Asks the user to approve tool calls and remembers the answers; null when no one can be asked.</summary>
	public ToolCallLedger ToolCallLedger { get; set; }

	/// <summary>Shown to the user in an approval request: who asks, and for what.</summary>
	public string ApprovalAgentName { get; set; }
	public string ApprovalRequestingContext { get; set; }
}

/// <summary>
/// A chat client's state for one chat. The fingerprint is the transcript that the state was built from: when
/// that is no longer the start of the transcript (an earlier message was edited or removed), the state is stale.
/// InProgress marks a turn that is running.
/// </summary>
public class ChatSessionHolder
{
	(RoleKind Role, string Text)[] _fingerprint = [];

	public bool InProgress { get; set; }

	public void UpdateFingerprint (IList<ChatMessage> messages) => _fingerprint = messages.Select (m => (m.Role, m.Text)).ToArray();

	public bool HasFingerprintChanged (IList<ChatMessage> messages) =>
		messages.Count < _fingerprint.Length || _fingerprint.Where ((f, i) => f != (messages[i].Role, messages[i].Text)).Any();
}
