/*
 * Suggests the variables the parser found in scope when the context asks for variables, leaving
 * out table variables. It is fixed to T-SQL with no schema provider or parser, so results are
 * never schema-enriched.
 */
namespace SqlParser.Completion;

/// <summary>
/// Completion provider for SQL variable suggestions (TSQL-specific).
/// </summary>
internal sealed class VariableCompletionProvider : SyncCompletionProviderBase
{
    /// <summary>
    /// Always T-SQL, with null schema provider and parser, because the items come only from parser
    /// context.
    /// </summary>
    public VariableCompletionProvider() : base(DatabaseProvider.TSql, null, null)
    {
    }

    public override CompletionProviderResult GetCompletions(CompletionContext context)
    {
        if (!context.ShouldSuggestVariables)
            return CompletionProviderResult.Empty;

        var items = new List<CompletionItem>();

        // Add session/script-level variables (exclude table variables which are query-scoped)
        foreach (var variable in context.ParserContext.AvailableVariables.Where(v => !v.IsTableVariable))
            items.Add(CompletionItem.ForVariable(variable));

        return new CompletionProviderResult
        {
            Items = items,
            IsSchemaEnriched = false
        };
    }
}
