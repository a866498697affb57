/*
 * Clause at the cursor; Unknown is value 0 and the default, and SqlKeywordSuggester handles Select
 * through On specially.
 */
namespace SqlParser;

/// <summary>
/// Represents the clause context where a SQL element appears.
/// </summary>
public enum SqlClause
{
    Unknown,
    Select,
    From,
    Where,
    GroupBy,
    Having,
    OrderBy,
    Join,
    On,
    Into,
    Values,
    Set,
    Top,
    Over,
    Partition,
    Cte
}
