/*
 * Holds one completion request: the parsed context, the SQL, the cursor, the tables to query and
 * flags for which kinds of suggestion apply.
 */
namespace SqlParser.Completion;

internal sealed class CompletionContext
{
    public required ParserContext ParserContext { get; init; }
    public required string Sql { get; init; }
    public required int CursorPosition { get; init; }
    /// <summary>
    /// The column provider resolves schema columns for these tables and reads exposed columns from
    /// the derived tables and CTEs among them.
    /// </summary>
    public required IReadOnlyList<TableReference> TablesToQuery { get; init; }
    public required bool ShouldSuggestColumns { get; init; }
    public required bool ShouldSuggestTables { get; init; }
    public required bool ShouldSuggestKeywords { get; init; }
    public required bool ShouldSuggestVariables { get; init; }
    public required bool ShouldSuggestAliases { get; init; }
    public required bool ShouldSuggestFunctions { get; init; }
    public string? SchemaFilter { get; init; }
    public required bool IsInInsertColumnList { get; init; }
}
