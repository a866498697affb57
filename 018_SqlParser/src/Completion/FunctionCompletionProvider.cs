/*
 * Suggests functions at the cursor in two groups: functions read from the schema lookup come
 * first, and the dialect's built-in functions follow. Built-ins are added only when the user has
 * not typed a schema qualifier, so a qualified prefix shows only schema functions. The built-in
 * catalog is chosen once, from the dialect, when the provider is built.
 */
using SqlParser.Providers.TSql;
using SqlParser.Providers.SQLite;
using SqlParser.Providers.PostgreSQL;
using SqlParser.Providers.MySQL;
using SqlParser.Providers.Oracle;

namespace SqlParser.Completion;

/// <summary>
/// Provides completions for SQL functions (both schema-aware user-defined functions and built-in functions).
/// </summary>
internal sealed class FunctionCompletionProvider : AsyncCompletionProviderBase
{
    private readonly IBuiltInFunctionsProvider? _builtInFunctionsProvider;
    
    public FunctionCompletionProvider(DatabaseProvider provider, ISchemaProvider schemaProvider, ISqlParser? parser = null) 
        : base(provider, schemaProvider, parser)
    {
        // Chosen once here rather than per request. A dialect with no built-in catalog gets null,
        // and then only schema functions are ever offered.
        _builtInFunctionsProvider = GetBuiltInFunctionsProvider(provider);
    }
    
    public override async Task<CompletionProviderResult> GetCompletionsAsync(CompletionContext context, CancellationToken cancellationToken)
    {
        // The provider checks the flag itself, so it returns nothing even when called directly
        // with functions switched off.
        if (!context.ShouldSuggestFunctions)
        {
            return CompletionProviderResult.Empty;
        }
        
        var items = new List<CompletionItem>();
        var isSchemaEnriched = false;
        
        // 1. User-defined scalar functions from schema (user functions first)
        var schemaFilter = context.SchemaFilter;
        if (SchemaProvider != null)
        {
            // The typed schema qualifier, if any, is passed straight to the lookup, which decides
            // how to filter by it.
            var schemaFunctions = await SchemaProvider.GetScalarFunctionsAsync(schemaFilter, cancellationToken);
            
            foreach (var func in schemaFunctions)
            {
                items.Add(CompletionItem.ForSchemaFunction(func, schemaFilter, Parser));
            }
            
            // An empty answer from the lookup leaves the result marked as not enriched, even
            // though a lookup was made.
            isSchemaEnriched = schemaFunctions.Count > 0;
        }
        
        // 2. Built-in functions (provider-specific) - append to bottom after user functions
        // Only suggest built-ins when no schema filter (user is not explicitly qualifying with schema name)
        if (string.IsNullOrEmpty(schemaFilter) && _builtInFunctionsProvider != null)
        {
            // With schemaFilter "dbo" this step is skipped; with no filter every built-in of the
            // dialect is appended after the schema functions.
            var builtInFunctions = _builtInFunctionsProvider.GetAll();
            foreach (var func in builtInFunctions)
            {
                items.Add(CompletionItem.ForBuiltInFunction(func));
            }
        }
        
        return new CompletionProviderResult
        {
            Items = items,
            IsSchemaEnriched = isSchemaEnriched
        };
    }
    
    /// <summary>
    /// Gets the built-in functions provider for the specified database provider.
    /// </summary>
    private static IBuiltInFunctionsProvider? GetBuiltInFunctionsProvider(DatabaseProvider provider)
    {
        return provider switch
        {
            DatabaseProvider.TSql => TSqlBuiltInFunctionsProvider.Instance,
            DatabaseProvider.SQLite => SQLiteBuiltInFunctionsProvider.Instance,
            DatabaseProvider.PostgreSQL => PostgreSQLBuiltInFunctionsProvider.Instance,
            DatabaseProvider.MySQL => MySQLBuiltInFunctionsProvider.Instance,
            DatabaseProvider.Oracle => OracleBuiltInFunctionsProvider.Instance,
            _ => null
        };
    }
}
