/*
 * Kind of object behind a TabularSourceInfo; every kind can appear in FROM.
 */
namespace SqlParser.Completion;

/// <summary>
/// The type of tabular source.
/// </summary>
public enum TabularSourceType
{
    Table,
    View,
    TableValuedFunction,
    Synonym
}
