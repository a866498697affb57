/*
 * Maps each SqlPosition to a fixed PostgreSQL keyword array, as TSqlKeywordConfiguration does for
 * T-SQL; positions without an arm get an empty array. The sentence explaining each array comes
 * from DialectKeywordRationale.
 */
using SqlParser.Completion;

namespace SqlParser.Providers.PostgreSQL;

public class PostgreSQLKeywordConfiguration : IDialectKeywordConfiguration
{
    public string DialectName => "PostgreSQL";

    public string[] GetKeywordsForPosition(SqlPosition position) => position switch
    {
        SqlPosition.EmptyQuery => ["ALTER", "COPY", "CREATE", "DELETE", "DO", "DROP", "EXPLAIN", "INSERT", "MERGE", "SELECT", "SET", "TRUNCATE", "UPDATE", "WITH"],
        SqlPosition.AfterSelect => ["ALL", "DISTINCT"],
        SqlPosition.AfterSelectStar => ["ALL", "DISTINCT", "FROM"],
        SqlPosition.AfterSelectColumns => ["ALL", "DISTINCT", "FROM"],
        SqlPosition.AfterFrom => [],
        SqlPosition.AfterTableName => ["FULL", "GROUP", "INNER", "JOIN", "LEFT", "LIMIT", "ORDER", "WHERE"],
        SqlPosition.AfterTableWithAlias => ["FULL", "GROUP", "INNER", "JOIN", "LEFT", "LIMIT", "ORDER", "WHERE"],
        SqlPosition.AfterWhere => ["AND", "GROUP", "LIMIT", "OR", "ORDER"],
        SqlPosition.AfterWhereCondition => ["AND", "GROUP", "LIMIT", "OR", "ORDER"],
        SqlPosition.AfterGroupBy => ["HAVING", "LIMIT", "ORDER"],
        SqlPosition.AfterHaving => ["AND", "LIMIT", "OR", "ORDER"],
        SqlPosition.AfterOrderBy => ["ASC", "DESC", "LIMIT", "NULLS", "OFFSET"],
        SqlPosition.AfterInsertInto => ["DEFAULT", "OVERRIDING", "SELECT", "VALUES"],
        SqlPosition.AfterUpdate => ["FROM", "RETURNING", "SET", "WHERE"],
        SqlPosition.AfterDeleteFrom => ["RETURNING", "USING", "WHERE"],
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
