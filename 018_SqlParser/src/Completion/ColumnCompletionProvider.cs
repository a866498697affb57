/*
 * Supplies column completions when the context asks for columns. With a schema provider, it
 * resolves columns for the queried tables from schema data, then adds columns exposed by derived
 * tables and CTEs that the schema did not cover. Without one, it uses the columns the parser found
 * in the query, filtered by qualifier after a dot, and adds exposed columns whose names are not
 * already listed. The result is marked schema-enriched only when schema lookup returned columns.
 */
namespace SqlParser.Completion;

using SqlParser.Core;

internal sealed class ColumnCompletionProvider : AsyncCompletionProviderBase
{
    private readonly SchemaColumnResolver _schemaResolver;

    public ColumnCompletionProvider(DatabaseProvider provider, ISchemaProvider? schemaProvider, ISqlParser? parser = null)
        : base(provider, schemaProvider, parser)
    {
        // The resolver is built from the same provider and schema provider as the base, so both
        // see the same data.
        _schemaResolver = new SchemaColumnResolver(provider, schemaProvider);
    }

    public override async Task<CompletionProviderResult> GetCompletionsAsync(CompletionContext context, CancellationToken cancellationToken)
    {
        // Returns the empty result without touching the schema when columns are not wanted here.
        if (!context.ShouldSuggestColumns)
            return CompletionProviderResult.Empty;

        var items = new List<CompletionItem>();
        var isSchemaEnriched = false;

        if (SchemaProvider != null)
        {
            var schemaColumns = await _schemaResolver.ResolveColumnsAsync(
                context.TablesToQuery,
                context.ParserContext.AvailableTables,
                cancellationToken);

            foreach (var col in schemaColumns)
                items.Add(CompletionItem.ForColumn(col, Parser));

            // A schema provider that returns nothing leaves the result unmarked, even though
            // schema lookup ran.
            isSchemaEnriched = schemaColumns.Count > 0;

            // Derived tables and CTEs usually have no schema entry, so their exposed columns are
            // added here.
            AddExposedColumnsNotInSchema(items, context.TablesToQuery, schemaColumns);
        }
        else
        {
            // After a dot, only columns whose table matches the typed qualifier are kept;
            // otherwise all parsed columns are offered.
            var columnSource = context.ParserContext.IsAfterDot
                ? FilterColumnsByQualifier(context.ParserContext.AvailableColumns, context.ParserContext.TableQualifier)
                : context.ParserContext.AvailableColumns;

            foreach (var col in columnSource)
                items.Add(CompletionItem.ForColumn(col, Parser));

            // Exposed columns are added after the parsed columns, so the parsed version of a name
            // takes precedence.
            AddExposedColumnsNotInCompletions(items, context.TablesToQuery);
        }

        return new CompletionProviderResult
        {
            Items = items,
            IsSchemaEnriched = isSchemaEnriched
        };
    }

    private void AddExposedColumnsNotInSchema(
        List<CompletionItem> items,
        IReadOnlyList<TableReference> tablesToQuery,
        List<ColumnReference> enrichedColumns)
    {
        foreach (var table in tablesToQuery)
        {
            if (table.SourceType != TableSourceType.DerivedTable && table.SourceType != TableSourceType.CommonTableExpression)
                continue;

            if (table.ExposedColumns == null || table.ExposedColumns.Count == 0)
                continue;

            // Skips a derived table or CTE as a whole when the schema already returned any column
            // matched to its reference name.
            if (enrichedColumns.Any(c => c.Table != null && TableMatcherHelper.MatchesQualifier(c.Table, table.ReferenceName, Provider)))
                continue;

            foreach (var exposedCol in table.ExposedColumns)
                items.Add(CompletionItem.ForColumn(new ColumnReference { Name = exposedCol, Table = table }, Parser));
        }
    }

    private void AddExposedColumnsNotInCompletions(
        List<CompletionItem> items,
        IReadOnlyList<TableReference> tablesToQuery)
    {
        foreach (var table in tablesToQuery)
        {
            if (table.SourceType != TableSourceType.DerivedTable && table.SourceType != TableSourceType.CommonTableExpression)
                continue;

            if (table.ExposedColumns == null || table.ExposedColumns.Count == 0)
                continue;

            foreach (var exposedCol in table.ExposedColumns)
            {
                // Deduplicates by label only, so a column of the same name from a different table
                // is not added again.
                if (!items.Any(i => i.Kind == CompletionItemKind.Column && i.Label == exposedCol))
                    items.Add(CompletionItem.ForColumn(new ColumnReference { Name = exposedCol, Table = table }, Parser));
            }
        }
    }

    private IReadOnlyList<ColumnReference> FilterColumnsByQualifier(
        IReadOnlyList<ColumnReference> columns,
        string qualifier)
    {
        var result = new List<ColumnReference>();
        result.AddRange(columns.Where(c => c.Table != null && TableMatcherHelper.MatchesQualifier(c.Table, qualifier, Provider)));
        // A new list is built each call, and the wrapper returns it as read-only.
        return new ReadOnlyListWrapper<ColumnReference>(result);
    }
}
