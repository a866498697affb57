// Stands in for the GitHub Copilot SDK's session events, which the CLI streams while a turn runs: text and
// reasoning deltas, tool execution start/complete, session error and idle. Only the data fields 012 reads.
namespace GitHub.Copilot;

public abstract class SessionEvent
{
	public string Id { get; set; }
}

public class SessionEvent<TData> : SessionEvent where TData : new()
{
	public TData Data { get; set; } = new();
}

public class DeltaData
{
	public string DeltaContent { get; set; }
}

public class AssistantMessageDeltaEvent : SessionEvent<DeltaData> { }

public class AssistantReasoningDeltaEvent : SessionEvent<DeltaData> { }

public class ToolExecutionStartData
{
	public string ToolCallId { get; set; }
	public string ToolName { get; set; }
	public object Arguments { get; set; }
}

public class ToolExecutionStartEvent : SessionEvent<ToolExecutionStartData> { }

public class ToolExecutionCompleteResult
{
	public string Content { get; set; }
}

public class ToolExecutionCompleteError
{
	public string Code { get; set; }
	public string Message { get; set; }
}

public class ToolExecutionCompleteData
{
	public string ToolCallId { get; set; }
	public bool Success { get; set; }
	public ToolExecutionCompleteResult Result { get; set; }
	public ToolExecutionCompleteError Error { get; set; }
}

public class ToolExecutionCompleteEvent : SessionEvent<ToolExecutionCompleteData> { }

public class SessionErrorData
{
	public string Message { get; set; }
}

public class SessionErrorEvent : SessionEvent<SessionErrorData> { }

public class SessionIdleEvent : SessionEvent { }
