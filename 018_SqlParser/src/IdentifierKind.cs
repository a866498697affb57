/*
 * Classifies a name found in SQL text; Unknown is value 0, so a default-initialized field reads as
 * Unknown.
 */
namespace SqlParser;

/// <summary>
/// Types of identifiers that can appear in SQL contexts.
/// </summary>
public enum IdentifierKind
{
    Unknown,
    Keyword,
    Table,
    View,
    Alias,
    Column,
    Variable,
    BuiltInFunction,
    SchemaFunction,
    AggregateFunction,
    TableValuedFunction,
    StoredProcedure,
    Schema,
    Database,
    DataType,
    Parameter
}
