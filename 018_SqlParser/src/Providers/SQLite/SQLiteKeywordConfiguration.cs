/*
 * Maps each SqlPosition to a fixed SQLite keyword array, as TSqlKeywordConfiguration does for
 * T-SQL; positions without an arm get an empty array. The sentence explaining each array comes
 * from DialectKeywordRationale.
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

    public string GetRationaleForPosition(SqlPosition position) => DialectKeywordRationale.For(position, DialectName);
}
