namespace LINQPad;

/// <summary>Text that a model gives while it works (its reasoning, or a note of a tool it runs).</summary>
public class ThinkingProgress
{
	public string Text { get; }
	public bool IsReasoning { get; }

	public ThinkingProgress (string text, bool isReasoning = false) => (Text, IsReasoning) = (text, isReasoning);
}

/// <summary>An error that a provider reported instead of a reply.</summary>
public class ResponseError
{
	public string Message { get; }

	public ResponseError (string message) => Message = message;

	public override string ToString () => Message;
}

/// <summary>A log of one AI exchange: headed values, in order, with their time.</summary>
public class AILog
{
	readonly List<(DateTime Time, string Heading, object Value)> _entries = new();

	public void Log (string heading, object value)
	{
		lock (_entries) _entries.Add ((DateTime.Now, heading, value));
	}
}
