/*
 * Builds table completions when the context asks for them. It first adds the tables the parser
 * found in the statement. Then, if a schema provider exists, it awaits the schema's tabular
 * sources with the caller's token. Without a schema filter, sources that SchemaTableMatcher
 * reports as already listed are skipped. With a filter, parser tables are left out and every
 * schema result is kept. The result is flagged schema-enriched only when the provider returned at
 * least one source.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SqlParser.Completion;

/// <summary>
/// Completion provider for table/tabular source suggestions.
/// Combines hardcoded statement-level tables from the parser context with optional
/// schema-aware tabular sources from DMV queries (tables, views, synonyms, TVFs).
/// </summary>
internal sealed class TableCompletionProvider(
    DatabaseProvider provider,
    ISchemaProvider? schemaProvider,
    ISqlParser? parser = null)
    : AsyncCompletionProviderBase(provider, schemaProvider, parser)
{
    public override async Task<CompletionProviderResult> GetCompletionsAsync(
        CompletionContext context,
        CancellationToken cancellationToken)
    {
        // The context decides whether tables fit the cursor, so other positions cost no schema
        // query.
        if (!context.ShouldSuggestTables)
            return CompletionProviderResult.Empty;

        var items = new List<CompletionItem>();
        var isSchemaEnriched = false;

        var schemaFilter = context.SchemaFilter;
        var hasSchemaFilter = !string.IsNullOrEmpty(schemaFilter);

        // When filtering by schema name, skip hardcoded AvailableTables — they have no schema
        // so they would appear as false matches for any schema prefix.
        if (!hasSchemaFilter)
        {
            foreach (var table in context.ParserContext.AvailableTables)
                items.Add(CompletionItem.ForTable(table, Parser));
        }

        if (SchemaProvider is not null)
        {
            // The filter is passed through as is, so a null or empty value asks the provider for
            // sources in all schemas.
            var tabularSources = await SchemaProvider.GetTabularSourcesAsync(schemaFilter, cancellationToken);

            foreach (var source in tabularSources)
            {
                // Skip hardcoded table duplicates only for unfiltered results
                // Filtered results show all schema tables regardless of partial parser data
                if (!hasSchemaFilter &&
                    SchemaTableMatcher.IsTableAlreadyInCompletions(
                        items, source, context.ParserContext.AvailableTables, Provider))
                    continue;

                // The schema filter goes to each item as well as to the query.
                items.Add(CompletionItem.ForSchemaTable(source, schemaFilter, Parser));
            }

            // A provider that returns no sources leaves the flag false even though it was queried.
            isSchemaEnriched = tabularSources.Count > 0;
        }

        return new CompletionProviderResult
        {
            Items = items,
            IsSchemaEnriched = isSchemaEnriched
        };
    }
}
