/*
 * Tags each completion item with the kind of thing it names; Table through Synonym match the four
 * TabularSourceType values.
 */
namespace SqlParser.Completion;

/// <summary>
/// Kinds of completion items that can be returned by the completion provider.
/// </summary>
public enum CompletionItemKind
{
    Table,
    View,
    TableValuedFunction,
    Synonym,
    Column,
    Keyword,
    ScalarFunction,
    AggregateFunction,
    Schema,
    Database,
    Variable,
    Alias
}
