/*
 * Holds the dialect, the optional schema lookup and the optional parser that every completion
 * provider is built with, and splits providers into a synchronous kind and an awaitable kind. Both
 * kinds report a CompletionProviderResult, which carries the items and a flag saying whether the
 * schema lookup added any of them.
 */
namespace SqlParser.Completion;

/// <summary>
/// Base class for completion providers with common functionality.
/// </summary>
internal abstract class CompletionProviderBase
{
    protected readonly DatabaseProvider Provider;
    protected readonly ISchemaProvider? SchemaProvider;
    protected readonly ISqlParser? Parser;
    
    protected CompletionProviderBase(DatabaseProvider provider, ISchemaProvider? schemaProvider = null, ISqlParser? parser = null)
    {
        Provider = provider;
        SchemaProvider = schemaProvider;
        Parser = parser;
    }
    
    /// <summary>
    /// True only when a schema lookup was passed in; a provider without one can still suggest from
    /// the parsed query alone.
    /// </summary>
    protected bool HasSchemaProvider => SchemaProvider != null;
}

/// <summary>
/// Base class for sync completion providers.
/// </summary>
internal abstract class SyncCompletionProviderBase : CompletionProviderBase
{
    protected SyncCompletionProviderBase(DatabaseProvider provider, ISchemaProvider? schemaProvider = null, ISqlParser? parser = null) 
        : base(provider, schemaProvider, parser) { }
    
    public abstract CompletionProviderResult GetCompletions(CompletionContext context);
}

/// <summary>
/// Base class for async completion providers that may query schema.
/// </summary>
internal abstract class AsyncCompletionProviderBase : CompletionProviderBase
{
    protected AsyncCompletionProviderBase(DatabaseProvider provider, ISchemaProvider? schemaProvider = null, ISqlParser? parser = null) 
        : base(provider, schemaProvider, parser) { }
    
    public abstract Task<CompletionProviderResult> GetCompletionsAsync(CompletionContext context, CancellationToken cancellationToken);
}

/// <summary>
/// Result from a completion provider.
/// </summary>
internal sealed class CompletionProviderResult
{
    /// <summary>
    /// A single shared instance that providers return when their suggestion flag is off, so
    /// skipping a provider allocates nothing.
    /// </summary>
    public static CompletionProviderResult Empty { get; } = new()
    {
        Items = Array.Empty<CompletionItem>(),
        IsSchemaEnriched = false
    };
    
    /// <summary>
    /// Required, so every provider result must state its items explicitly, even when the list is
    /// empty.
    /// </summary>
    public required IReadOnlyList<CompletionItem> Items { get; init; }
    public bool IsSchemaEnriched { get; init; }
}
