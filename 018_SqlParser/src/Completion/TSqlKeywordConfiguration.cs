/*
 * Maps each SqlPosition to a fixed T-SQL keyword array and to a sentence explaining that array.
 * SqlKeywordSuggester merges the arrays into its case-insensitive set, except for EmptyQuery,
 * which it returns as the array itself. Positions without an arm get an empty array and "Unknown
 * position".
 */
namespace SqlParser.Completion;

/// <summary>
/// T-SQL (Microsoft SQL Server) keyword configuration.
/// Defines keyword suggestions for each SQL position in T-SQL queries.
/// </summary>
public class TSqlKeywordConfiguration : IDialectKeywordConfiguration
{
    /// <summary>
    /// Constant label exposed through IDialectKeywordConfiguration.
    /// </summary>
    public string DialectName => "T-SQL";

    /// <summary>
    /// Each call evaluates a collection expression and so returns a new array; a caller that edits
    /// it does not change later results. AfterSelect has no FROM because the suggester adds FROM
    /// itself once the select list has content. AfterFrom is empty because the cursor then needs a
    /// table name, which table completion supplies. AfterTableName and AfterTableWithAlias share
    /// one list.
    /// </summary>
    public string[] GetKeywordsForPosition(SqlPosition position) => position switch
    {
        SqlPosition.EmptyQuery => ["ALTER", "CREATE", "DECLARE", "DELETE", "DROP", "EXEC", "EXECUTE", "INSERT", "MERGE", "SELECT", "SET", "TRUNCATE", "UPDATE", "WITH"],
        SqlPosition.AfterSelect => ["ALL", "DISTINCT", "TOP"],
        SqlPosition.AfterSelectStar => ["ALL", "DISTINCT", "FROM", "TOP"],
        SqlPosition.AfterSelectColumns => ["ALL", "DISTINCT", "FROM", "TOP"],
        SqlPosition.AfterFrom => [],  // User must specify a table name - suggestions not valid
        SqlPosition.AfterTableName => ["GROUP", "INNER", "JOIN", "LEFT", "ORDER", "WHERE"],
        SqlPosition.AfterTableWithAlias => ["GROUP", "INNER", "JOIN", "LEFT", "ORDER", "WHERE"],
        SqlPosition.AfterWhere => ["AND", "GROUP", "OR", "ORDER"],
        SqlPosition.AfterWhereCondition => ["AND", "GROUP", "OR", "ORDER"],
        SqlPosition.AfterGroupBy => ["HAVING", "ORDER"],
        SqlPosition.AfterHaving => ["AND", "OR", "ORDER"],
        SqlPosition.AfterOrderBy => ["ASC", "DESC"],
        SqlPosition.AfterInsertInto => ["DEFAULT", "OUTPUT", "SELECT", "VALUES"],
        SqlPosition.AfterUpdate => ["FROM", "OUTPUT", "SET", "WHERE"],
        SqlPosition.AfterDeleteFrom => ["FROM", "OUTPUT", "WHERE"],
        SqlPosition.InSubquery => ["ALL", "DISTINCT", "TOP"],
        SqlPosition.AfterUnion => ["ALL", "SELECT"],
        SqlPosition.AfterCase => ["WHEN"],
        SqlPosition.AfterBetweenFirstValue => ["AND"],
        SqlPosition.AfterJoinWithTable => ["ON", "INNER", "LEFT", "JOIN", "WHERE", "GROUP", "ORDER"],
        SqlPosition.AfterOnCondition => ["AND", "OR", "INNER", "LEFT", "JOIN", "WHERE", "GROUP", "ORDER"],
        _ => []
    };

    /// <summary>
    /// Each text explains the matching arm in GetKeywordsForPosition; when a list changes, its
    /// sentence here should change in the same edit so the two switches stay in step.
    /// </summary>
    public string GetRationaleForPosition(SqlPosition position) => position switch
    {
        SqlPosition.EmptyQuery => "User starting a new statement",
        SqlPosition.AfterSelect => "User needs to specify what to select (columns, *, or modifiers like DISTINCT/TOP). FROM, WHERE, JOIN, GROUP, ORDER are premature - no columns selected yet.",
        SqlPosition.AfterSelectStar => "SELECT list is complete (* selected), FROM is next logical step. DISTINCT/TOP/ALL can still be inserted before * if user wants.",
        SqlPosition.AfterSelectColumns => "Column list complete, FROM is next step. SELECT clause modifiers can still be added.",
        SqlPosition.AfterFrom => "User must specify a table name - keywords not applicable. This is a table/schema completion context.",
        SqlPosition.AfterTableName => "User can now filter (WHERE), join (INNER/LEFT/JOIN), group (GROUP), or sort (ORDER). Only most common keywords suggested to reduce noise. RIGHT, FULL, CROSS are less common and excluded.",
        SqlPosition.AfterTableWithAlias => "Alias doesn't change what keywords are valid - same as after table name.",
        SqlPosition.AfterWhere => "User needs to type column/expression. Continuation keywords (AND/OR) help with compound conditions. GROUP/ORDER are natural next steps after WHERE clause.",
        SqlPosition.AfterWhereCondition => "Condition complete, user can add more conditions (AND/OR) or move to next clause.",
        SqlPosition.AfterGroupBy => "Grouping specified, user can filter groups (HAVING) or sort (ORDER BY).",
        SqlPosition.AfterHaving => "HAVING condition complete, can add more conditions or move to ORDER BY.",
        SqlPosition.AfterOrderBy => "User likely wants to specify sort direction (ASC/DESC).",
        SqlPosition.AfterInsertInto => "User needs to specify values (VALUES), query source (SELECT), or use defaults. OUTPUT is T-SQL specific for returning inserted values.",
        SqlPosition.AfterUpdate => "User must specify SET clause. FROM can be used for joins. OUTPUT is T-SQL specific for returning updated values.",
        SqlPosition.AfterDeleteFrom => "User typically wants WHERE to avoid deleting all rows. FROM for additional tables is valid but uncommon. OUTPUT is T-SQL specific.",
        SqlPosition.InSubquery => "Subquery follows same rules as main query for SELECT clause.",
        SqlPosition.AfterUnion => "User can specify ALL (include duplicates) or start new SELECT.",
        SqlPosition.AfterCase => "User needs WHEN for conditional logic in CASE expression.",
        SqlPosition.AfterBetweenFirstValue => "User must specify AND followed by second value for BETWEEN range.",
        SqlPosition.AfterJoinWithTable => "After JOIN with table, user needs ON condition or can add more JOINs/WHERE.",
        SqlPosition.AfterOnCondition => "Join complete, user can continue with more joins (AND/OR in ON, or new JOIN) or WHERE.",
        _ => "Unknown position"
    };
}
