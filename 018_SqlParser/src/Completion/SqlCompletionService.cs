/*
 * Turns a SQL text and cursor index into a ranked list of suggestions. The parser first reports
 * what surrounds the cursor, and the context analyzer turns that into flags saying which kinds of
 * items fit. Each enabled source then adds its items in a fixed order: variables, aliases, tables,
 * columns, functions, keywords. The table, column and function sources may query the schema lookup
 * and are awaited one after another. The combined list, the analyzed context and the caller's
 * options then go through one post-processing pass. The result also says whether any schema-backed
 * source contributed.
 */
namespace SqlParser.Completion;

/// <summary>
/// Service for providing SQL completion suggestions.
/// </summary>
public class SqlCompletionService
{
    private readonly ISqlParser _parser;
    private readonly ISchemaProvider? _schemaProvider;
    private readonly CompletionContextAnalyzer _contextAnalyzer;
    private readonly TableCompletionProvider _tableProvider;
    private readonly ColumnCompletionProvider _columnProvider;
    private readonly KeywordCompletionProvider _keywordProvider;
    private readonly VariableCompletionProvider _variableProvider;
    private readonly FunctionCompletionProvider _functionProvider;
    private readonly CompletionPostProcessor _postProcessor;

    /// <summary>
    /// Initializes a new instance of the <see cref="SqlCompletionService"/> class.
    /// </summary>
    /// <param name="parser">A SQL parser instance that implements <see cref="ISqlParser"/>.</param>
    /// <param name="schemaProvider">Optional schema provider for enriching completions with database schema information.</param>
    public SqlCompletionService(ISqlParser parser, ISchemaProvider? schemaProvider = null)
    {
        // The parser is checked first because every provider below reads its dialect from
        // parser.Provider, so all of them share one dialect.
        _parser = parser ?? throw new ArgumentNullException(nameof(parser));
        _schemaProvider = schemaProvider;
        // The analyzer gets the schema lookup too, so deciding what to suggest can depend on it as
        // well as on the parse.
        _contextAnalyzer = new CompletionContextAnalyzer(parser.Provider, schemaProvider);
        _tableProvider = new TableCompletionProvider(parser.Provider, schemaProvider, parser);
        _columnProvider = new ColumnCompletionProvider(parser.Provider, schemaProvider, parser);
        // Keywords come only from the dialect's grammar, so this provider never sees the schema
        // lookup or the parser.
        _keywordProvider = new KeywordCompletionProvider(parser.Provider);
        _variableProvider = new VariableCompletionProvider();
        _functionProvider = new FunctionCompletionProvider(parser.Provider, schemaProvider, parser);
        _postProcessor = new CompletionPostProcessor();
    }

    /// <summary>
    /// Gets completion suggestions at the specified cursor position.
    /// </summary>
    /// <param name="sql">The SQL string to analyze.</param>
    /// <param name="cursorPosition">The cursor position (character index) in the SQL string.</param>
    /// <param name="cancellationToken">Cancellation token for async operations.</param>
    /// <returns>A CompletionResult containing the completion items and metadata.</returns>
    public Task<CompletionResult> GetCompletionsAsync(string sql, int cursorPosition, CancellationToken cancellationToken = default)
    {
        return GetCompletionsAsync(sql, cursorPosition, null, cancellationToken);
    }

    /// <summary>
    /// Gets completion suggestions at the specified cursor position with options.
    /// </summary>
    /// <param name="sql">The SQL string to analyze.</param>
    /// <param name="cursorPosition">The cursor position (character index) in the SQL string.</param>
    /// <param name="options">Options controlling completion behavior and ranking.</param>
    /// <param name="cancellationToken">Cancellation token for async operations.</param>
    /// <returns>A CompletionResult containing the completion items and metadata.</returns>
    public async Task<CompletionResult> GetCompletionsAsync(
        string sql, 
        int cursorPosition, 
        CompletionOptions? options,
        CancellationToken cancellationToken = default)
    {
        // Get parser context at cursor position
        var parserContext = _parser.GetContextAtPosition(sql, cursorPosition);

        // Analyze context to determine what to suggest
        var context = await _contextAnalyzer.AnalyzeAsync(parserContext, sql, cursorPosition, cancellationToken);

        // Collect completions from all applicable providers
        var allItems = new List<CompletionItem>();
        // Only the table, column and function sources can set this; variables, aliases and
        // keywords never count as schema enrichment.
        var isSchemaEnriched = false;

        // Variable completions (e.g., SQL Server @variables)
        if (context.ShouldSuggestVariables)
        {
            var variableResult = _variableProvider.GetCompletions(context);
            allItems.AddRange(variableResult.Items);
        }

        // Alias completions (e.g., e.Name from in-scope table aliases) - show first
        if (context.ShouldSuggestAliases)
        {
            // Aliases are added before tables and columns, so they come ahead of those items in
            // the list handed to post-processing.
            var aliasItems = GetAliasCompletions(context);
            allItems.AddRange(aliasItems);
        }

        // Table completions (query-scoped + schema-wide)
        if (context.ShouldSuggestTables)
        {
            // Each schema-backed source is awaited before the next starts, so at most one schema
            // query from this request is in flight at a time.
            var tableResult = await _tableProvider.GetCompletionsAsync(context, cancellationToken);
            allItems.AddRange(tableResult.Items);
            isSchemaEnriched |= tableResult.IsSchemaEnriched;
        }

        // Column completions
        if (context.ShouldSuggestColumns)
        {
            var columnResult = await _columnProvider.GetCompletionsAsync(context, cancellationToken);
            allItems.AddRange(columnResult.Items);
            isSchemaEnriched |= columnResult.IsSchemaEnriched;
        }

        // Function completions (schema + built-in)
        if (context.ShouldSuggestFunctions)
        {
            var functionResult = await _functionProvider.GetCompletionsAsync(context, cancellationToken);
            allItems.AddRange(functionResult.Items);
            isSchemaEnriched |= functionResult.IsSchemaEnriched;
        }

        // Keyword completions
        if (context.ShouldSuggestKeywords)
        {
            var keywordResult = _keywordProvider.GetCompletions(context);
            allItems.AddRange(keywordResult.Items);
        }

        // Apply post-processing: ranking, grouping, deduplication, truncation
        var finalItems = _postProcessor.Process(allItems, context, options);

        // Context holds the raw parser context from the first step, not the analyzed completion
        // context.
        return new CompletionResult
        {
            Items = finalItems,
            Context = parserContext,
            IsSchemaEnriched = isSchemaEnriched
        };
    }

    /// <summary>
    /// Gets alias completions (e.g., e.Name from in-scope table aliases).
    /// </summary>
    private IEnumerable<CompletionItem> GetAliasCompletions(CompletionContext context)
    {
        // Aliases are compared ignoring case, so tables aliased "e" and "E" yield one item, taken
        // from the first table in AvailableTables order. Tables without an alias are skipped.
        var seenAliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        
        foreach (var table in context.ParserContext.AvailableTables)
        {
            var alias = table.Alias;
            if (!string.IsNullOrEmpty(alias) && seenAliases.Add(alias))
            {
                yield return CompletionItem.ForAlias(table, _parser);
            }
        }
    }
}
