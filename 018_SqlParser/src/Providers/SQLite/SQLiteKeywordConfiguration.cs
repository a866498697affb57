/*
 * Maps each SqlPosition to a fixed SQLite keyword array and to a sentence explaining that array, as
 * TSqlKeywordConfiguration does for T-SQL. Positions without an arm get an empty array and
 * "Unknown position".
 */
using SqlParser.Completion;

namespace SqlParser.Providers.SQLite;

public class SQLiteKeywordConfiguration : IDialectKeywordConfiguration
{
    public string DialectName => "SQLite";

    public string[] GetKeywordsForPosition(SqlPosition position) => position switch
    {
        SqlPosition.EmptyQuery => ["ALTER", "ATTACH", "BEGIN", "COMMIT", "CREATE", "DELETE", "DROP", "EXPLAIN", "INSERT", "PRAGMA", "REPLACE", "SELECT", "UPDATE", "VACUUM", "WITH"],
        SqlPosition.AfterSelect => ["ALL", "DISTINCT"],
        SqlPosition.AfterSelectStar => ["ALL", "DISTINCT", "FROM"],
        SqlPosition.AfterSelectColumns => ["ALL", "DISTINCT", "FROM"],
        SqlPosition.AfterFrom => [],
        SqlPosition.AfterTableName => ["CROSS", "GROUP", "INNER", "JOIN", "LEFT", "LIMIT", "NATURAL", "ORDER", "WHERE"],
        SqlPosition.AfterTableWithAlias => ["CROSS", "GROUP", "INNER", "JOIN", "LEFT", "LIMIT", "NATURAL", "ORDER", "WHERE"],
        SqlPosition.AfterWhere => ["AND", "GROUP", "LIMIT", "OR", "ORDER"],
        SqlPosition.AfterWhereCondition => ["AND", "GROUP", "LIMIT", "OR", "ORDER"],
        SqlPosition.AfterGroupBy => ["HAVING", "LIMIT", "ORDER"],
        SqlPosition.AfterHaving => ["AND", "LIMIT", "OR", "ORDER"],
        SqlPosition.AfterOrderBy => ["ASC", "DESC", "LIMIT", "NULLS"],
        SqlPosition.AfterInsertInto => ["DEFAULT", "SELECT", "VALUES"],
        SqlPosition.AfterUpdate => ["FROM", "RETURNING", "SET", "WHERE"],
        SqlPosition.AfterDeleteFrom => ["RETURNING", "WHERE"],
        SqlPosition.InSubquery => ["ALL", "DISTINCT"],
        SqlPosition.AfterUnion => ["ALL", "SELECT"],
        SqlPosition.AfterCase => ["WHEN"],
        SqlPosition.AfterBetweenFirstValue => ["AND"],
        SqlPosition.AfterJoinWithTable => ["ON", "USING", "INNER", "LEFT", "JOIN", "WHERE", "GROUP", "ORDER"],
        SqlPosition.AfterOnCondition => ["AND", "OR", "INNER", "LEFT", "JOIN", "WHERE", "GROUP", "ORDER"],
        _ => []
    };

    public string GetRationaleForPosition(SqlPosition position) => position switch
    {
        SqlPosition.EmptyQuery => "User starting a new SQLite statement",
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
