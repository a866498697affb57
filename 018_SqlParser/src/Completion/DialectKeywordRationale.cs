namespace SqlParser.Completion;

/// <summary>
/// The sentence explaining the keywords offered at each SqlPosition, shared by the dialect keyword
/// configurations other than T-SQL's. Positions without an arm get "Unknown position".
/// </summary>
internal static class DialectKeywordRationale
{
    public static string For(SqlPosition position, string dialectName) => position switch
    {
        SqlPosition.EmptyQuery => "User starting a new " + dialectName + " statement",
        SqlPosition.AfterSelect => "User needs to specify what to select (columns, *, or a modifier).",
        SqlPosition.AfterSelectStar or SqlPosition.AfterSelectColumns => "Select list has content, FROM is the next step.",
        SqlPosition.AfterFrom => "User must specify a table name - keywords not applicable.",
        SqlPosition.AfterTableName or SqlPosition.AfterTableWithAlias => "User can now filter, join, group, sort or limit.",
        SqlPosition.AfterWhere or SqlPosition.AfterWhereCondition => "Conditions can be combined or followed by grouping and sorting.",
        SqlPosition.AfterGroupBy => "Grouping specified, user can filter groups or sort.",
        SqlPosition.AfterHaving => "HAVING condition can be extended or followed by sorting.",
        SqlPosition.AfterOrderBy => "Sort direction and row limits follow ORDER BY.",
        SqlPosition.AfterInsertInto => "Rows come from VALUES, a query or defaults.",
        SqlPosition.AfterUpdate => "SET follows the table; WHERE limits the rows.",
        SqlPosition.AfterDeleteFrom => "WHERE limits the rows deleted.",
        SqlPosition.InSubquery => "Subquery follows same rules as main query for SELECT clause.",
        SqlPosition.AfterUnion => "User can specify ALL (include duplicates) or start new SELECT.",
        SqlPosition.AfterCase => "User needs WHEN for conditional logic in CASE expression.",
        SqlPosition.AfterBetweenFirstValue => "User must specify AND followed by second value for BETWEEN range.",
        SqlPosition.AfterJoinWithTable => "After JOIN with table, user needs the join condition or can add more JOINs/WHERE.",
        SqlPosition.AfterOnCondition => "Join complete, user can continue with more joins or WHERE.",
        _ => "Unknown position"
    };
}
