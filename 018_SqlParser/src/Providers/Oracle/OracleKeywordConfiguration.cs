/*
 * Maps each SqlPosition to a fixed Oracle keyword array, as TSqlKeywordConfiguration does for
 * T-SQL; positions without an arm get an empty array. The sentence explaining each array comes
 * from DialectKeywordRationale.
 */
using SqlParser.Completion;

namespace SqlParser.Providers.Oracle;

public class OracleKeywordConfiguration : IDialectKeywordConfiguration
{
    public string DialectName => "Oracle";

    public string[] GetKeywordsForPosition(SqlPosition position) => position switch
    {
        SqlPosition.EmptyQuery => ["ALTER", "BEGIN", "CALL", "CREATE", "DECLARE", "DELETE", "DROP", "EXPLAIN", "INSERT", "MERGE", "SELECT", "TRUNCATE", "UPDATE", "WITH"],
        SqlPosition.AfterSelect => ["ALL", "DISTINCT", "UNIQUE"],
        SqlPosition.AfterSelectStar => ["ALL", "DISTINCT", "UNIQUE", "FROM"],
        SqlPosition.AfterSelectColumns => ["ALL", "DISTINCT", "UNIQUE", "FROM"],
        SqlPosition.AfterFrom => [],
        SqlPosition.AfterTableName => ["CONNECT", "FETCH", "GROUP", "INNER", "JOIN", "LEFT", "ORDER", "START", "WHERE"],
        SqlPosition.AfterTableWithAlias => ["CONNECT", "FETCH", "GROUP", "INNER", "JOIN", "LEFT", "ORDER", "START", "WHERE"],
        SqlPosition.AfterWhere => ["AND", "CONNECT", "GROUP", "OR", "ORDER"],
        SqlPosition.AfterWhereCondition => ["AND", "CONNECT", "GROUP", "OR", "ORDER"],
        SqlPosition.AfterGroupBy => ["HAVING", "ORDER"],
        SqlPosition.AfterHaving => ["AND", "OR", "ORDER"],
        SqlPosition.AfterOrderBy => ["ASC", "DESC", "FETCH", "NULLS", "OFFSET"],
        SqlPosition.AfterInsertInto => ["SELECT", "VALUES"],
        SqlPosition.AfterUpdate => ["RETURNING", "SET", "WHERE"],
        SqlPosition.AfterDeleteFrom => ["RETURNING", "WHERE"],
        SqlPosition.InSubquery => ["ALL", "DISTINCT", "UNIQUE"],
        SqlPosition.AfterUnion => ["ALL", "SELECT"],
        SqlPosition.AfterCase => ["WHEN"],
        SqlPosition.AfterBetweenFirstValue => ["AND"],
        SqlPosition.AfterJoinWithTable => ["ON", "USING", "INNER", "LEFT", "JOIN", "WHERE", "GROUP", "ORDER"],
        SqlPosition.AfterOnCondition => ["AND", "OR", "INNER", "LEFT", "JOIN", "WHERE", "GROUP", "ORDER"],
        _ => []
    };

    public string GetRationaleForPosition(SqlPosition position) => DialectKeywordRationale.For(position, DialectName);
}
