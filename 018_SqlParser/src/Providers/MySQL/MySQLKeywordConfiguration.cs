/*
 * Maps each SqlPosition to a fixed MySQL keyword array, as TSqlKeywordConfiguration does for
 * T-SQL; positions without an arm get an empty array. The sentence explaining each array comes
 * from DialectKeywordRationale.
 */
using SqlParser.Completion;

namespace SqlParser.Providers.MySQL;

public class MySQLKeywordConfiguration : IDialectKeywordConfiguration
{
    public string DialectName => "MySQL";

    public string[] GetKeywordsForPosition(SqlPosition position) => position switch
    {
        SqlPosition.EmptyQuery => ["ALTER", "CALL", "CREATE", "DELETE", "DROP", "EXPLAIN", "INSERT", "REPLACE", "SELECT", "SET", "SHOW", "TRUNCATE", "UPDATE", "USE", "WITH"],
        SqlPosition.AfterSelect => ["ALL", "DISTINCT", "SQL_CALC_FOUND_ROWS"],
        SqlPosition.AfterSelectStar => ["ALL", "DISTINCT", "SQL_CALC_FOUND_ROWS", "FROM"],
        SqlPosition.AfterSelectColumns => ["ALL", "DISTINCT", "SQL_CALC_FOUND_ROWS", "FROM"],
        SqlPosition.AfterFrom => [],
        SqlPosition.AfterTableName => ["GROUP", "INNER", "JOIN", "LEFT", "LIMIT", "ORDER", "STRAIGHT_JOIN", "WHERE"],
        SqlPosition.AfterTableWithAlias => ["GROUP", "INNER", "JOIN", "LEFT", "LIMIT", "ORDER", "STRAIGHT_JOIN", "WHERE"],
        SqlPosition.AfterWhere => ["AND", "GROUP", "LIMIT", "OR", "ORDER", "XOR"],
        SqlPosition.AfterWhereCondition => ["AND", "GROUP", "LIMIT", "OR", "ORDER", "XOR"],
        SqlPosition.AfterGroupBy => ["HAVING", "LIMIT", "ORDER", "WITH"],
        SqlPosition.AfterHaving => ["AND", "LIMIT", "OR", "ORDER"],
        SqlPosition.AfterOrderBy => ["ASC", "DESC", "LIMIT"],
        SqlPosition.AfterInsertInto => ["SELECT", "SET", "VALUES"],
        SqlPosition.AfterUpdate => ["JOIN", "LIMIT", "ORDER", "SET", "WHERE"],
        SqlPosition.AfterDeleteFrom => ["LIMIT", "ORDER", "USING", "WHERE"],
        SqlPosition.InSubquery => ["ALL", "DISTINCT", "SQL_CALC_FOUND_ROWS"],
        SqlPosition.AfterUnion => ["ALL", "SELECT"],
        SqlPosition.AfterCase => ["WHEN"],
        SqlPosition.AfterBetweenFirstValue => ["AND"],
        SqlPosition.AfterJoinWithTable => ["ON", "USING", "INNER", "LEFT", "JOIN", "WHERE", "GROUP", "ORDER"],
        SqlPosition.AfterOnCondition => ["AND", "OR", "INNER", "LEFT", "JOIN", "WHERE", "GROUP", "ORDER"],
        _ => []
    };

    public string GetRationaleForPosition(SqlPosition position) => DialectKeywordRationale.For(position, DialectName);
}
