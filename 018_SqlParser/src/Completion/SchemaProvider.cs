/*
 * Builds an ISchemaProvider from caller-supplied functions instead of a custom class. The column
 * function is required. The functions listing tables and scalar functions are optional, and an
 * omitted one yields an empty list. The synchronous overload wraps each function in an
 * already-completed task and ignores the cancellation token; the asynchronous overload passes the
 * token through.
 */
namespace SqlParser.Completion;

/// <summary>
/// Provides factory methods for creating schema providers.
/// </summary>
public static class SchemaProvider
{
    /// <summary>
    /// Creates a schema provider from delegate functions.
    /// </summary>
    /// <param name="columnResolver">Function to resolve columns for tables.</param>
    /// <param name="tabularSourceResolver">Optional function to get tabular sources in a schema.</param>
    /// <param name="scalarFunctionResolver">Optional function to get scalar functions in a schema.</param>
    /// <returns>An ISchemaProvider implementation.</returns>
    public static ISchemaProvider FromDelegate(
        Func<TableReference, CancellationToken, Task<IReadOnlyList<ColumnReference>>> columnResolver,
        Func<string?, CancellationToken, Task<IReadOnlyList<TabularSourceInfo>>>? tabularSourceResolver = null,
        Func<string?, CancellationToken, Task<IReadOnlyList<SchemaFunctionInfo>>>? scalarFunctionResolver = null)
    {
        // Only the column function is mandatory; passing null throws here, before any provider
        // exists.
        ArgumentNullException.ThrowIfNull(columnResolver);
        return new DelegateSchemaProvider(
            columnResolver,
            tabularSourceResolver,
            scalarFunctionResolver);
    }

    /// <summary>
    /// Creates a schema provider from delegate functions with synchronous support.
    /// </summary>
    /// <param name="columnResolver">Function to resolve columns for tables.</param>
    /// <param name="tabularSourceResolver">Optional function to get tabular sources in a schema.</param>
    /// <param name="scalarFunctionResolver">Optional function to get scalar functions in a schema.</param>
    /// <returns>An ISchemaProvider implementation.</returns>
    public static ISchemaProvider FromDelegate(
        Func<TableReference, IReadOnlyList<ColumnReference>> columnResolver,
        Func<string?, IReadOnlyList<TabularSourceInfo>>? tabularSourceResolver = null,
        Func<string?, IReadOnlyList<SchemaFunctionInfo>>? scalarFunctionResolver = null)
    {
        ArgumentNullException.ThrowIfNull(columnResolver);
        // The wrapped functions run on the calling thread at call time, so an exception from a
        // synchronous function is thrown straight from the Get method rather than stored in a
        // task. The discarded token means these calls cannot be cancelled.
        return new DelegateSchemaProvider(
            (table, _) => Task.FromResult(columnResolver(table)),
            tabularSourceResolver != null
                ? (schema, _) => Task.FromResult(tabularSourceResolver(schema))
                : null,
            scalarFunctionResolver != null
                ? (schema, _) => Task.FromResult(scalarFunctionResolver(schema))
                : null);
    }

    /// <summary>
    /// Holds the three functions and forwards each interface call to them without caching.
    /// </summary>
    private sealed class DelegateSchemaProvider : ISchemaProvider
    {
        private readonly Func<TableReference, CancellationToken, Task<IReadOnlyList<ColumnReference>>> _columnResolver;
        private readonly Func<string?, CancellationToken, Task<IReadOnlyList<TabularSourceInfo>>>? _tabularSourceResolver;
        private readonly Func<string?, CancellationToken, Task<IReadOnlyList<SchemaFunctionInfo>>>? _scalarFunctionResolver;

        public DelegateSchemaProvider(
            Func<TableReference, CancellationToken, Task<IReadOnlyList<ColumnReference>>> columnResolver,
            Func<string?, CancellationToken, Task<IReadOnlyList<TabularSourceInfo>>>? tabularSourceResolver = null,
            Func<string?, CancellationToken, Task<IReadOnlyList<SchemaFunctionInfo>>>? scalarFunctionResolver = null)
        {
            _columnResolver = columnResolver;
            _tabularSourceResolver = tabularSourceResolver;
            _scalarFunctionResolver = scalarFunctionResolver;
        }

        public Task<IReadOnlyList<ColumnReference>> GetColumnsAsync(TableReference table, CancellationToken cancellationToken = default)
        {
            // Forwards the token, so cancellation depends entirely on the supplied function.
            return _columnResolver(table, cancellationToken);
        }

        public Task<IReadOnlyList<TabularSourceInfo>> GetTabularSourcesAsync(string? schemaFilter = null, CancellationToken cancellationToken = default)
        {
            if (_tabularSourceResolver == null)
            {
                // An empty list rather than null, so callers can count or iterate without checks;
                // FunctionCompletionProvider then reports no enrichment.
                return Task.FromResult<IReadOnlyList<TabularSourceInfo>>(Array.Empty<TabularSourceInfo>());
            }

            // The schema filter is passed as given, including null, and filtering is left to the
            // supplied function.
            return _tabularSourceResolver(schemaFilter, cancellationToken);
        }

        public Task<IReadOnlyList<SchemaFunctionInfo>> GetScalarFunctionsAsync(string? schemaFilter = null, CancellationToken cancellationToken = default)
        {
            if (_scalarFunctionResolver == null)
            {
                return Task.FromResult<IReadOnlyList<SchemaFunctionInfo>>(Array.Empty<SchemaFunctionInfo>());
            }

            return _scalarFunctionResolver(schemaFilter, cancellationToken);
        }
    }
}
