/*
 * Groups built-in functions; IBuiltInFunctionsProvider.GetByCategory filters by these values.
 */
namespace SqlParser.Completion;

/// <summary>
/// Categories for built-in SQL functions across all dialects.
/// </summary>
public enum BuiltInFunctionCategory
{
    DateTime,
    String,
    Math,
    Conversion,
    Null,
    Logical,
    Aggregate,
    System,
    Json,
    Security,
    Ranking,
    Other
}
