namespace LINQPad.UI.AI;

/// <summary>The model's reasoning as the agent reports it while it waits for the reply (its thinking text is the update).</summary>
record ReasoningProgress () : AIAgent.MessageProgress (0, null, null)
{
	/// <summary>The reasoning text that just arrived.</summary>
	public string CurrentUpdate
	{
		get => ThinkingText;
		init => ThinkingText = value;
	}

	/// <summary>The text that this update adds to what the prompt's reasoning shows.</summary>
	public string PromptDelta { get; init; }
}
