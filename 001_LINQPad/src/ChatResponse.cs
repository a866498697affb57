namespace LINQPad;

/// <summary>Text that a model gives while it works (its reasoning, or a note of a tool it runs).</summary>
public class ThinkingProgress
{
	public string Text { get; }
	/// <summary>True when the text is the model's own reasoning (not a note of the program's).</summary>
	public bool FromModel { get; }

	/// <summary>The text of this update (the same as Text).</summary>
	public string CurrentThinking => Text;

	public ThinkingProgress (string text, bool isReasoning = false) => (Text, FromModel) = (text, isReasoning);
}

/// <summary>An error that a provider reported instead of a reply.</summary>
public class ResponseError
{
	public string Message { get; }

	public ResponseError (string message) => Message = message;

	public override string ToString () => Message;
}
