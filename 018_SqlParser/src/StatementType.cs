/*
 * Statement kind at the cursor; SqlKeywordSuggester handles Select, Insert, Update and Delete and
 * offers statement starters for every other value.
 */
namespace SqlParser;

/// <summary>
/// Represents the type of SQL statement.
/// </summary>
public enum StatementType
{
    Unknown,
    Select,
    Insert,
    Update,
    Delete,
    Merge,
    Create,
    Alter,
    Drop,
    Truncate,
    Execute,
    Declare,
    Set,
    With,
    Union,
    Intersect,
    Except
}
