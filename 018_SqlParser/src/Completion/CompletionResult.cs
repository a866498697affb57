namespace SqlParser.Completion;

/// <summary>
/// Result of a completion request.
/// </summary>
public class CompletionResult
{
    /// <summary>Gets the parser context at the cursor position.</summary>
    public ParserContext Context { get; init; }
    
    /// <summary>Gets whether the completions were enriched with schema information.</summary>
    public bool IsSchemaEnriched { get; init; }
    
    /// <summary>Gets the completion items.</summary>
    public IReadOnlyList<CompletionItem> Items { get; init; } = Array.Empty<CompletionItem>();
}
