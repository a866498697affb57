/*
 * Suggests SQL keywords for the cursor position in one dialect. The constructor picks an
 * IDialectKeywordConfiguration once. GetKeywordSuggestions then dispatches on the parser's
 * statement type and clause, copying that configuration's keyword arrays into a case-insensitive
 * set. For SELECT, the clause chooses the position, and the text before the cursor decides extra
 * steps, such as whether the select list has content or whether a table follows FROM or JOIN. With
 * no detected clause, it falls back to substring tests on the innermost statement text. Condition
 * clauses also get AND, OR and NOT, and the set collapses duplicates before a list is returned.
 */
using SqlParser.Core;

namespace SqlParser.Completion;

/// <summary>
/// Provides keyword suggestions based on SQL syntax position.
/// Dialect-aware via IDialectKeywordConfiguration.
/// </summary>
internal sealed class SqlKeywordSuggester
{
    /// <summary>
    /// Chosen once per instance, and every keyword list below comes from it, so one suggester
    /// serves exactly one dialect.
    /// </summary>
    private readonly IDialectKeywordConfiguration _dialectConfig;

    public SqlKeywordSuggester(DatabaseProvider provider)
    {
        _dialectConfig = GetDialectConfiguration(provider);
    }

    /// <summary>
    /// Any provider value outside the listed cases, such as an integer cast to the enum, gets the
    /// T-SQL lists.
    /// </summary>
    private static IDialectKeywordConfiguration GetDialectConfiguration(DatabaseProvider provider) => provider switch
    {
        DatabaseProvider.TSql => new TSqlKeywordConfiguration(),
        DatabaseProvider.SQLite => new Providers.SQLite.SQLiteKeywordConfiguration(),
        DatabaseProvider.PostgreSQL => new Providers.PostgreSQL.PostgreSQLKeywordConfiguration(),
        DatabaseProvider.MySQL => new Providers.MySQL.MySQLKeywordConfiguration(),
        DatabaseProvider.Oracle => new Providers.Oracle.OracleKeywordConfiguration(),
        _ => new TSqlKeywordConfiguration() // Default to T-SQL
    };

    /// <summary>
    /// Get keyword suggestions based on current context and position.
    /// </summary>
    public IReadOnlyList<string> GetKeywordSuggestions(ParserContext context, string sql, int position)
    {
        // Case-insensitive so that keywords from the dialect lists and the literals added here,
        // like FROM or AND, appear once even if their case differs.
        var keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Handle empty SQL - show statement starters for this dialect
        if (string.IsNullOrWhiteSpace(sql) || position == 0)
        {
            // Returned directly, so none of the logic below runs and no logical operators are
            // added. Position 0 means the cursor is at the very start, even when text follows it.
            return _dialectConfig.GetKeywordsForPosition(SqlPosition.EmptyQuery);
        }

        // Add metadata keywords based on statement type
        if (context.StatementType is not null)
        {
            // Other statement types, including Unknown, Merge and Execute, fall to the default arm
            // and get the dialect's statement starters.
            switch (context.StatementType.Value)
            {
                case StatementType.Select:
                    // Only SELECT also passes the text and cursor, because its checks inspect what
                    // precedes the cursor. The other statement types each add one fixed dialect
                    // list.
                    AddSelectStatementKeywords(keywords, context.CurrentClause, context, sql, position);
                    break;
                case StatementType.Insert:
                    AddInsertStatementKeywords(keywords, context.CurrentClause);
                    break;
                case StatementType.Update:
                    AddUpdateStatementKeywords(keywords, context.CurrentClause);
                    break;
                case StatementType.Delete:
                    AddDeleteStatementKeywords(keywords, context.CurrentClause);
                    break;
                default:
                    foreach (var kw in _dialectConfig.GetKeywordsForPosition(SqlPosition.EmptyQuery))
                    {
                        keywords.Add(kw);
                    }
                    break;
            }
        }
        else
        {
            // No statement type - fall back to statement starters
            foreach (var kw in _dialectConfig.GetKeywordsForPosition(SqlPosition.EmptyQuery))
            {
                keywords.Add(kw);
            }
        }

        // Add logical operators in condition clauses
        if (context.CurrentClause is SqlClause.Where or SqlClause.Having or SqlClause.On)
        {
            // Added after the dispatch for any statement type, so an UPDATE whose cursor is in a
            // WHERE clause gets these next to the AfterUpdate list.
            keywords.Add("AND");
            keywords.Add("OR");
            keywords.Add("NOT");
        }

        // Copies the set into a new list, so the order follows set enumeration rather than the
        // order of the dialect arrays.
        return [.. keywords];
    }

    /// <summary>
    /// Static convenience method for simple use cases.
    /// </summary>
    public static IReadOnlyList<string> GetKeywordSuggestions(
        ParserContext context,
        string sql,
        int position,
        DatabaseProvider provider = DatabaseProvider.TSql)
    {
        // Builds a throwaway instance, so each call selects the dialect configuration again.
        var suggester = new SqlKeywordSuggester(provider);
        return suggester.GetKeywordSuggestions(context, sql, position);
    }

    /// <summary>
    /// Add SELECT statement keywords based on current clause and SQL text analysis.
    /// </summary>
    private void AddSelectStatementKeywords(
        HashSet<string> keywords,
        SqlClause? currentClause,
        ParserContext context,
        string sql,
        int position)
    {
        // A null clause means the parser could not place the cursor, so the text scan decides
        // instead.
        if (currentClause is not null)
        {
            switch (currentClause.Value)
            {
                case SqlClause.Select:
                    foreach (var kw in _dialectConfig.GetKeywordsForPosition(SqlPosition.AfterSelect))
                    {
                        keywords.Add(kw);
                    }
                    // FROM is offered only once the select list has content: for "SELECT id" it is
                    // added, but for "SELECT" or "SELECT id," it is not.
                    if (ShouldSuggestFrom(sql, position))
                    {
                        keywords.Add("FROM");
                    }
                    break;

                case SqlClause.From:
                    // Until a table name follows the last FROM, nothing is added. So "SELECT *
                    // FROM " yields an empty list and table completion takes over.
                    if (HasTableAfterFrom(sql, position))
                    {
                        foreach (var kw in _dialectConfig.GetKeywordsForPosition(SqlPosition.AfterTableName))
                        {
                            keywords.Add(kw);
                        }
                    }
                    break;

                case SqlClause.Join:
                    // Same rule for joins: the follow-up keywords, ON among them, appear only once
                    // a table name follows the join keyword.
                    if (HasTableAfterJoin(sql, position))
                    {
                        foreach (var kw in _dialectConfig.GetKeywordsForPosition(SqlPosition.AfterJoinWithTable))
                        {
                            keywords.Add(kw);
                        }
                    }
                    break;

                case SqlClause.On:
                    foreach (var kw in _dialectConfig.GetKeywordsForPosition(SqlPosition.AfterOnCondition))
                    {
                        keywords.Add(kw);
                    }
                    break;

                case SqlClause.Where:
                    foreach (var kw in _dialectConfig.GetKeywordsForPosition(SqlPosition.AfterWhere))
                    {
                        keywords.Add(kw);
                    }
                    break;

                case SqlClause.GroupBy:
                    foreach (var kw in _dialectConfig.GetKeywordsForPosition(SqlPosition.AfterGroupBy))
                    {
                        keywords.Add(kw);
                    }
                    break;

                case SqlClause.Having:
                    foreach (var kw in _dialectConfig.GetKeywordsForPosition(SqlPosition.AfterHaving))
                    {
                        keywords.Add(kw);
                    }
                    break;

                case SqlClause.OrderBy:
                    foreach (var kw in _dialectConfig.GetKeywordsForPosition(SqlPosition.AfterOrderBy))
                    {
                        keywords.Add(kw);
                    }
                    break;

                // Clauses without their own case, such as Top, Into or Over, get this fixed list,
                // which does not vary by dialect.
                default:
                    // For other clauses, suggest common follow-up clauses
                    keywords.Add("WHERE");
                    keywords.Add("GROUP");
                    keywords.Add("ORDER");
                    keywords.Add("UNION");
                    break;
            }
        }
        else
        {
            // No current clause detected, use SQL text analysis
            AddKeywordsBasedOnSqlText(keywords, context, sql, position);
        }
    }

    /// <summary>
    /// Add INSERT statement keywords.
    /// </summary>
    private void AddInsertStatementKeywords(HashSet<string> keywords, SqlClause? currentClause)
    {
        foreach (var kw in _dialectConfig.GetKeywordsForPosition(SqlPosition.AfterInsertInto))
        {
            keywords.Add(kw);
        }
    }

    /// <summary>
    /// Add UPDATE statement keywords.
    /// </summary>
    private void AddUpdateStatementKeywords(HashSet<string> keywords, SqlClause? currentClause)
    {
        foreach (var kw in _dialectConfig.GetKeywordsForPosition(SqlPosition.AfterUpdate))
        {
            keywords.Add(kw);
        }
    }

    /// <summary>
    /// Add DELETE statement keywords.
    /// </summary>
    private void AddDeleteStatementKeywords(HashSet<string> keywords, SqlClause? currentClause)
    {
        foreach (var kw in _dialectConfig.GetKeywordsForPosition(SqlPosition.AfterDeleteFrom))
        {
            keywords.Add(kw);
        }
    }

    /// <summary>
    /// Add keywords based on SQL text analysis (fallback when clause detection is unreliable).
    /// Analyzes the innermost context (after last semicolon) for proper clause detection.
    /// </summary>
    private void AddKeywordsBasedOnSqlText(HashSet<string> keywords, ParserContext context, string sql, int position)
    {
        // The text is cut at the cursor when the cursor lies inside it; otherwise the whole text
        // is used. Trimming both ends keeps the equality test below exact.
        var contextSql = ExtractInnermostContext(
            position <= sql.Length ? sql[..position].Trim() : sql.Trim());

        // Upper-cased once so the substring tests below ignore case. The branches run in order,
        // and only the first that matches adds keywords. For example, "SELECT * FROM t WHERE"
        // fails the FROM branch because WHERE is present, and lands in the WHERE branch.
        var upperSql = contextSql.ToUpperInvariant();

        // After SELECT with no content
        if (upperSql == "SELECT")
        {
            foreach (var kw in _dialectConfig.GetKeywordsForPosition(SqlPosition.AfterSelect))
            {
                keywords.Add(kw);
            }
        }
        // After SELECT without FROM (incomplete query)
        else if (upperSql.Contains("SELECT") && !upperSql.Contains("FROM"))
        {
            // A select list with content gets FROM plus the AfterSelect modifiers. Text ending in
            // SELECT or in a comma gets nothing from this branch.
            if (ShouldSuggestFromCore(contextSql))
            {
                keywords.Add("FROM");
                foreach (var kw in _dialectConfig.GetKeywordsForPosition(SqlPosition.AfterSelect))
                {
                    keywords.Add(kw);
                }
            }
        }
        // After JOIN without ON
        else if ((upperSql.Contains("JOIN") || upperSql.Contains("INNER") ||
                  upperSql.Contains("LEFT") || upperSql.Contains("RIGHT")) &&
                 HasTableAfterJoinCore(contextSql) && !(upperSql + " ").Contains(" ON "))
        {
            // Needs a join keyword, a table after the last join, and no " ON " yet. For "SELECT *
            // FROM a LEFT JOIN b" this adds ON and the other join follow-ups.
            foreach (var kw in _dialectConfig.GetKeywordsForPosition(SqlPosition.AfterJoinWithTable))
            {
                keywords.Add(kw);
            }
        }
        // After FROM clause
        else if (upperSql.Contains("FROM") && !upperSql.Contains("WHERE") &&
                 !upperSql.Contains("GROUP") && !ContainsOrderByKeyword(upperSql))
        {
            // A table must follow the last FROM, so "SELECT * FROM" adds nothing while "SELECT *
            // FROM Orders" adds the after-table keywords.
            if (HasTableAfterFromCore(contextSql))
            {
                foreach (var kw in _dialectConfig.GetKeywordsForPosition(SqlPosition.AfterTableName))
                {
                    keywords.Add(kw);
                }
            }
        }
        // After WHERE clause
        else if (upperSql.Contains("WHERE") && !upperSql.Contains("GROUP") &&
                 !ContainsOrderByKeyword(upperSql))
        {
            // WHERE is treated as the latest clause because GROUP and ORDER BY are absent, judged
            // by which keywords are missing rather than by their positions.
            foreach (var kw in _dialectConfig.GetKeywordsForPosition(SqlPosition.AfterWhere))
            {
                keywords.Add(kw);
            }
        }
        // After GROUP BY
        else if (upperSql.Contains("GROUP") && !upperSql.Contains("HAVING") &&
                 !ContainsOrderByKeyword(upperSql))
        {
            // GROUP counts as the latest clause only while neither HAVING nor an ORDER BY pattern
            // appears anywhere in the text.
            foreach (var kw in _dialectConfig.GetKeywordsForPosition(SqlPosition.AfterGroupBy))
            {
                keywords.Add(kw);
            }
        }
        // After ORDER BY keyword (or ORDER at end, which could be incomplete ORDER BY)
        else if (ContainsOrderByKeyword(upperSql))
        {
            // Reached for any text that passes ContainsOrderByKeyword after every earlier branch
            // failed, including a trailing ORDER with no BY yet.
            foreach (var kw in _dialectConfig.GetKeywordsForPosition(SqlPosition.AfterOrderBy))
            {
                keywords.Add(kw);
            }
        }
    }

    /// <summary>
    /// Check if the SQL contains 'ORDER BY' keyword pattern at the end.
    /// Matches both complete "ORDER BY" and incomplete "... ORDER" patterns.
    /// </summary>
    private static bool ContainsOrderByKeyword(string upperSql)
    {
        // Check for complete ORDER BY
        if (upperSql.Contains("ORDER BY"))
        {
            // A full "ORDER BY" anywhere in the text counts, even when other clauses follow it.
            return true;
        }
        // Check for incomplete ORDER at end (e.g., "... ORDER" but not "ORDER.")
        var lastOrder = upperSql.LastIndexOf("ORDER");
        // Only the last ORDER is examined for the partial case.
        if (lastOrder < 0)
            return false;

        // Check if it's a qualified identifier reference (e.g., "ORDER.ID")
        if (lastOrder > 0 && upperSql[lastOrder - 1] == '.')
            return false;

        // Check if ORDER is at the end: after ORDER there's either nothing, whitespace, or BY
        var afterOrder = upperSql[(lastOrder + 5)..].TrimStart();
        // 5 is the length of ORDER. "SELECT * FROM t ORDER" leaves an empty remainder with a space
        // before ORDER, so it matches. "ORDERS" leaves "S", so it does not.
        if (string.IsNullOrEmpty(afterOrder) || afterOrder.StartsWith("BY"))
        {
            // Also verify there's a word boundary before ORDER (start of string or whitespace)
            if (lastOrder == 0 || char.IsWhiteSpace(upperSql[lastOrder - 1]))
                return true;
        }
        // Reached when other text follows ORDER, or when ORDER is glued to a preceding letter as
        // in "REORDER".
        return false;
    }

    /// <summary>
    /// Extract the innermost query context (after last semicolon).
    /// Delegates to shared scanner utility.
    /// </summary>
    private static string ExtractInnermostContext(string sql)
        => Core.SqlStringScanner.ExtractInnermostContext(sql);

    /// <summary>
    /// Check if FROM should be suggested.
    /// </summary>
    private static bool ShouldSuggestFrom(string sql, int position)
    {
        // Only trailing whitespace is trimmed here, so ShouldSuggestFromCore sees the text up to
        // the cursor with any leading blanks kept.
        var contextSql = position <= sql.Length ? sql[..position].TrimEnd() : sql.TrimEnd();
        return ShouldSuggestFromCore(contextSql);
    }

    private static bool ShouldSuggestFromCore(string contextSql)
    {
        var upperSql = contextSql.ToUpperInvariant().TrimEnd();
        // Requires a select list: the text must not end in SELECT or a comma and must extend past
        // the first SELECT. For "SELECT id", length 9 exceeds 0 + 6, so FROM is suggested.
        return !upperSql.EndsWith("SELECT")
            && !contextSql.TrimEnd().EndsWith(",")
            && (upperSql.Contains("SELECT *") || (upperSql.Contains("SELECT") && contextSql.Length > upperSql.IndexOf("SELECT") + 6));
    }

    /// <summary>
    /// Check if there's a table after FROM.
    /// </summary>
    private static bool HasTableAfterFrom(string sql, int position)
    {
        var contextSql = position <= sql.Length ? sql[..position].TrimEnd() : sql.TrimEnd();
        return HasTableAfterFromCore(contextSql);
    }

    private static bool HasTableAfterFromCore(string contextSql)
    {
        // The last FROM is used so the clause nearest the cursor decides; the 4 below skips the
        // keyword itself.
        var fromIndex = contextSql.ToUpperInvariant().LastIndexOf("FROM");
        if (fromIndex < 0)
            return false;

        var afterFrom = contextSql[(fromIndex + 4)..].Trim();
        // An empty remainder, or one ending in a dot such as "FROM dbo.", means no table yet,
        // while "FROM dbo.Orders" counts as a table.
        if (string.IsNullOrWhiteSpace(afterFrom))
            return false;

        // No table yet if we're still typing a partial qualifier
        if (afterFrom.EndsWith("."))
            return false;

        return afterFrom.Length > 0;
    }

    /// <summary>
    /// Check if there's a table after JOIN.
    /// </summary>
    private static bool HasTableAfterJoin(string sql, int position)
    {
        var contextSql = position <= sql.Length ? sql[..position].TrimEnd() : sql.TrimEnd();
        return HasTableAfterJoinCore(contextSql);
    }

    private static bool HasTableAfterJoinCore(string contextSql)
    {
        var upperSql = contextSql.ToUpperInvariant();
        // Every entry ends in JOIN, and only a strictly later index replaces the current match. So
        // in "LEFT JOIN b" the bare JOIN, found 5 characters later, wins. Both end at the same
        // place, so the remainder is "b" either way.
        var joinTypes = new[] { "CROSS JOIN", "FULL OUTER JOIN", "LEFT OUTER JOIN", "RIGHT OUTER JOIN", "INNER JOIN", "FULL JOIN", "LEFT JOIN", "RIGHT JOIN", "JOIN" };
        var joinIndex = -1;
        var bestMatchLength = 0;
        foreach (var join in joinTypes)
        {
            var idx = upperSql.LastIndexOf(join);
            if (idx > joinIndex)
            {
                joinIndex = idx;
                bestMatchLength = join.Length;
            }
        }

        // No join keyword before the cursor means there is no table after a join.
        if (joinIndex < 0)
            return false;

        var afterJoin = contextSql[(joinIndex + bestMatchLength)..].Trim();
        // An empty remainder means the cursor sits right after the join keyword.
        if (string.IsNullOrWhiteSpace(afterJoin))
            return false;

        // No table yet if we're still typing a partial qualifier (e.g., "JOIN Person." waiting for column)
        if (afterJoin.EndsWith("."))
            return false;

        return afterJoin.Length > 0;
    }
}
