/*
 * Cursor positions that key the dialect keyword lists. Each configuration's switch maps them to
 * keyword arrays, and a position a dialect leaves out falls to its default arm.
 */
namespace SqlParser.Completion;

/// <summary>
/// SQL positions for context-aware keyword suggestions.
/// </summary>
public enum SqlPosition
{
    // Statement level
    EmptyQuery,

    // SELECT clause
    AfterSelect,
    AfterSelectStar,
    AfterSelectColumns,

    // FROM clause
    AfterFrom,
    AfterTableName,
    /// <summary>
    /// Treated like AfterTableName in T-SQL, where both return the same keywords.
    /// </summary>
    AfterTableWithAlias,

    // WHERE clause
    AfterWhere,
    AfterWhereCondition,

    // GROUP BY clause
    AfterGroupBy,

    // HAVING clause
    AfterHaving,

    // ORDER BY clause
    AfterOrderBy,

    // INSERT statement
    AfterInsertInto,

    // UPDATE statement
    AfterUpdate,

    // DELETE statement
    AfterDeleteFrom,

    // Clause-specific contexts
    InSubquery,

    // Compound queries
    AfterUnion,

    // CASE expressions
    AfterCase,
    AfterBetweenFirstValue,

    // JOIN clause
    AfterJoinWithTable,

    // ON clause
    AfterOnCondition
}
