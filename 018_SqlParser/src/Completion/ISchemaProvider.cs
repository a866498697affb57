namespace SqlParser.Completion;

/// <summary>
/// Interface for schema metadata retrieval at runtime.
/// </summary>
public interface ISchemaProvider
{
    /// <summary>
    /// Get columns for a specific table, view, synonym, or table-valued function.
    /// </summary>
    Task<IReadOnlyList<ColumnReference>> GetColumnsAsync(TableReference table, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all tabular sources (tables, views, synonyms, and table-valued functions) as a unified list.
    /// </summary>
    Task<IReadOnlyList<TabularSourceInfo>> GetTabularSourcesAsync(string? schemaFilter = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all scalar and aggregate functions.
    /// </summary>
    Task<IReadOnlyList<SchemaFunctionInfo>> GetScalarFunctionsAsync(string? schemaFilter = null, CancellationToken cancellationToken = default);
}
