/*
 * Answers three autocomplete questions from the raw text before the cursor, with no parse tree:
 * which statement kind is being written, which clause the cursor is in, and which name precedes a
 * dot at the cursor. The first two cut the text at the cursor, narrow it with
 * SqlStringScanner.ExtractInnermostContext and upper-case it. They then pick the keyword whose
 * last occurrence lies furthest right. Clause detection also empties closed parenthesised groups,
 * and inside certain functions it reruns itself at the opening parenthesis. One shared instance is
 * exposed, and the class holds no mutable state.
 */
using SqlParser.Core;
using System.Text;

namespace SqlParser.Providers.PostgreSQL;

internal sealed class PostgreSQLTextAnalyzer
{
    public static PostgreSQLTextAnalyzer Instance { get; } = new();

    private PostgreSQLTextAnalyzer() { }

    /// <summary>
    /// Argument syntax of these functions contains FROM, as in EXTRACT(YEAR FROM d), and POSITION(a
    /// IN b) likewise uses a keyword. Keywords inside them must not be read as the enclosing
    /// clause.
    /// </summary>
    private static readonly string[] FunctionsWithFromSyntax =
        ["EXTRACT", "SUBSTRING", "OVERLAY", "TRIM"];

    private static readonly string[] FunctionsWithSpecialSyntax =
        ["POSITION"];

    /// <summary>
    /// A position past the end uses the whole text. The kind comes from whichever of SELECT,
    /// INSERT, UPDATE, DELETE, CREATE, DROP or ALTER occurs last, so in INSERT INTO t SELECT with
    /// the cursor after SELECT, the result is Select.
    /// </summary>
    public StatementType DetectStatementType(string sql, int position)
    {
        if (string.IsNullOrWhiteSpace(sql))
        {
            return StatementType.Unknown;
        }

        var textBeforeCursor = sql.Length >= position
            ? sql[..position]
            : sql;

        var innermostSql = SqlStringScanner.ExtractInnermostContext(textBeforeCursor);

        var upperSql = innermostSql.ToUpperInvariant();

        var lastSelect = LastIndexOfWord(upperSql, "SELECT");
        var lastInsert = LastIndexOfWord(upperSql, "INSERT");
        var lastUpdate = LastIndexOfWord(upperSql, "UPDATE");
        var lastDelete = LastIndexOfWord(upperSql, "DELETE");
        var lastCreate = LastIndexOfWord(upperSql, "CREATE");
        var lastDrop = LastIndexOfWord(upperSql, "DROP");
        var lastAlter = LastIndexOfWord(upperSql, "ALTER");

        var lastKeywordPos = Math.Max(lastSelect,
            Math.Max(lastInsert,
                Math.Max(lastUpdate,
                    Math.Max(lastDelete,
                        Math.Max(lastCreate,
                            Math.Max(lastDrop, lastAlter))))));

        if (lastKeywordPos < 0)
        {
            return StatementType.Unknown;
        }

        // No two of the seven keywords share their first two letters, so at most one can sit at
        // lastKeywordPos and the order of these tests does not change the result.
        if (lastKeywordPos == lastSelect)
        {
            return StatementType.Select;
        }

        if (lastKeywordPos == lastInsert)
        {
            return StatementType.Insert;
        }

        if (lastKeywordPos == lastUpdate)
        {
            return StatementType.Update;
        }

        if (lastKeywordPos == lastDelete)
        {
            return StatementType.Delete;
        }

        if (lastKeywordPos == lastCreate)
        {
            return StatementType.Create;
        }

        if (lastKeywordPos == lastDrop)
        {
            return StatementType.Drop;
        }

        if (lastKeywordPos == lastAlter)
        {
            return StatementType.Alter;
        }

        return StatementType.Unknown;
    }

    /// <summary>
    /// If the cursor is inside EXTRACT, SUBSTRING, OVERLAY, TRIM or POSITION, detection restarts at
    /// that function's opening parenthesis. So WHERE EXTRACT(YEAR FROM reports Where rather than
    /// From.
    /// </summary>
    public SqlClause? DetectClause(string sql, int position)
    {
        if (string.IsNullOrWhiteSpace(sql))
        {
            return null;
        }

        var sqlUpToPosition = sql.Length >= position ? sql[..position] : sql;

        if (IsInsideSpecialFunctionExpression(sqlUpToPosition))
        {
            return DetectClauseBeforeInnermostContext(sql, position);
        }

        if (IsInsideFunctionWithSpecialSyntax(sqlUpToPosition))
        {
            return DetectClauseBeforeInnermostContext(sql, position);
        }

        // Emptying closed groups hides their keywords. In SELECT a FROM t WHERE x IN (SELECT b
        // FROM u) AND, the inner FROM is gone and WHERE is last.
        var textBeforeCursor = StripBalancedParenthesesContent(
            SqlStringScanner.ExtractInnermostContext(sqlUpToPosition));

        var upperSql = textBeforeCursor.ToUpperInvariant();

        var lastOrderPos = upperSql.LastIndexOf("ORDER BY");
        var lastGroupPos = upperSql.LastIndexOf("GROUP BY");
        var lastHavingPos = upperSql.LastIndexOf("HAVING");
        var lastWherePos = upperSql.LastIndexOf("WHERE");
        // ON needs surrounding spaces so words such as ONLY do not count.
        var lastOnPos = FindLastOnKeyword(upperSql);
        var lastJoinPos = FindLastJoinKeyword(upperSql);
        var lastFromPos = upperSql.LastIndexOf("FROM");
        var lastSelectPos = upperSql.LastIndexOf("SELECT");
        var lastSetPos = LastIndexOfWord(upperSql, "SET");
        var lastValuesPos = upperSql.LastIndexOf("VALUES");
        var lastIntoPos = upperSql.LastIndexOf("INTO");

        // LIMIT and OFFSET map to OrderBy and RETURNING to Select, so completion after them
        // behaves as in those clauses.
        var lastLimitPos = upperSql.LastIndexOf("LIMIT");
        var lastOffsetPos = upperSql.LastIndexOf("OFFSET");
        var lastReturningPos = upperSql.LastIndexOf("RETURNING");

        var clausePositions = new[]
        {
            (Position: lastReturningPos, Clause: SqlClause.Select),
            (Position: lastOrderPos, Clause: SqlClause.OrderBy),
            (Position: lastLimitPos, Clause: SqlClause.OrderBy),
            (Position: lastOffsetPos, Clause: SqlClause.OrderBy),
            (Position: lastHavingPos, Clause: SqlClause.Having),
            (Position: lastGroupPos, Clause: SqlClause.GroupBy),
            (Position: lastWherePos, Clause: SqlClause.Where),
            (Position: lastOnPos, Clause: SqlClause.On),
            (Position: lastJoinPos, Clause: SqlClause.Join),
            (Position: lastFromPos, Clause: SqlClause.From),
            (Position: lastSetPos, Clause: SqlClause.Set),
            (Position: lastValuesPos, Clause: SqlClause.Values),
            (Position: lastSelectPos, Clause: SqlClause.Select),
            (Position: lastIntoPos, Clause: SqlClause.Into),
        };

        var result = clausePositions
            .Where(x => x.Position >= 0)
            .OrderByDescending(x => x.Position)
            .FirstOrDefault();

        return result.Position >= 0 ? result.Clause : null;
    }

    /// <summary>
    /// Copies the text but drops everything at depth above zero, keeping the parentheses
    /// themselves, so (SELECT b FROM u) becomes (). Quote state is tracked so parentheses inside
    /// '...' or "..." do not change depth. A doubled quote is copied as a pair without toggling the
    /// state, so 'it''s' stays one literal.
    /// </summary>
    private static string StripBalancedParenthesesContent(string sql)
    {
        if (string.IsNullOrEmpty(sql))
        {
            return sql;
        }

        var result = new StringBuilder(sql.Length);
        var depth = 0;
        var inString = false;
        var quoteChar = '\0';

        for (var i = 0; i < sql.Length; i++)
        {
            var c = sql[i];

            if (c == '\'' || c == '"')
            {
                if (i + 1 < sql.Length && sql[i + 1] == c)
                {
                    if (depth == 0)
                    {
                        result.Append(c);
                        result.Append(c);
                    }
                    i++;
                    continue;
                }

                if (inString && c == quoteChar)
                {
                    inString = false;
                }
                else if (!inString)
                {
                    inString = true;
                    quoteChar = c;
                }

                if (depth == 0)
                {
                    result.Append(c);
                }

                continue;
            }

            if (inString)
            {
                if (depth == 0)
                {
                    result.Append(c);
                }

                continue;
            }

            switch (c)
            {
                case '(':
                    depth++;
                    result.Append(c);
                    continue;
                case ')':
                    depth--;
                    result.Append(c);
                    continue;
            }

            if (depth == 0)
            {
                result.Append(c);
            }
        }

        return result.ToString();
    }

    private static bool IsInsideSpecialFunctionExpression(string sqlUpToPosition)
    {
        return IsInsideFunctionFromList(sqlUpToPosition, FunctionsWithFromSyntax);
    }

    private static bool IsInsideFunctionWithSpecialSyntax(string sqlUpToPosition)
    {
        return IsInsideFunctionFromList(sqlUpToPosition, FunctionsWithSpecialSyntax);
    }

    /// <summary>
    /// Finds the last unclosed parenthesis and reads the identifier just before it, skipping
    /// whitespace. For example, SELECT TRIM (BOTH FROM gives TRIM. The name is compared
    /// case-insensitively with the list.
    /// </summary>
    private static bool IsInsideFunctionFromList(string sqlUpToPosition, string[] functionNames)
    {
        var openParenPos = SqlStringScanner.FindLastUnmatchedOpenParen(sqlUpToPosition);
        if (openParenPos < 0)
        {
            return false;
        }

        var beforeParen = sqlUpToPosition[..openParenPos].TrimEnd();
        if (string.IsNullOrEmpty(beforeParen))
        {
            return false;
        }

        var endPos = beforeParen.Length;
        var startPos = endPos;

        while (startPos > 0 && IsIdentifierChar(beforeParen[startPos - 1]))
        {
            startPos--;
        }

        if (startPos >= endPos)
        {
            return false;
        }

        var funcName = beforeParen[startPos..endPos];

        return functionNames.Any(f =>
            string.Equals(f, funcName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Each rerun cuts the text at an earlier parenthesis, so nested calls such as TRIM(SUBSTRING(
    /// end after a few steps. An enclosing parenthesis at index 0, or none, gives null.
    /// </summary>
    private SqlClause? DetectClauseBeforeInnermostContext(string sql, int position)
    {
        var sqlUpToPosition = sql.Length >= position ? sql[..position] : sql;
        var openParenPos = SqlStringScanner.FindLastUnmatchedOpenParen(sqlUpToPosition);
        if (openParenPos <= 0)
        {
            return null;
        }

        return DetectClause(sql, openParenPos);
    }

    /// <summary>
    /// Returns the index of the O in the last " ON ", or in a trailing " ON" when the text ends
    /// there; for example, JOIN u ON gives length minus 2.
    /// </summary>
    private static int FindLastOnKeyword(string upperSql)
    {
        var lastOnPos = upperSql.LastIndexOf(" ON ");
        if (lastOnPos >= 0)
        {
            return lastOnPos + 1;
        }

        if (upperSql.EndsWith(" ON"))
        {
            return upperSql.Length - 2;
        }

        return -1;
    }

    /// <summary>
    /// Takes the largest last index over all join forms. For LEFT JOIN, plain JOIN wins with the
    /// later index, which is enough because only the position's rank against other clauses matters.
    /// </summary>
    private static int FindLastJoinKeyword(string upperSql)
    {
        var joinKeywords = new[]
        {
            "CROSS JOIN", "NATURAL JOIN",
            "LEFT OUTER JOIN", "RIGHT OUTER JOIN", "FULL OUTER JOIN",
            "LEFT JOIN", "RIGHT JOIN", "INNER JOIN", "JOIN"
        };

        var lastPos = -1;

        foreach (var keyword in joinKeywords)
        {
            var pos = upperSql.LastIndexOf(keyword);
            if (pos > lastPos)
            {
                lastPos = pos;
            }
        }

        return lastPos;
    }

    /// <summary>
    /// Steps back over the partly typed name before the cursor and requires a dot there, then reads
    /// the identifier before the dot. For SELECT o.na at position 11, it skips a and n, finds the
    /// dot at 8 and returns o. A quoted qualifier such as "Order Items".x comes back as Order
    /// Items.
    /// </summary>
    public string? DetectTableQualifier(string sql, int position)
    {
        if (string.IsNullOrEmpty(sql) || position <= 0)
        {
            return null;
        }

        var pos = Math.Min(position - 1, sql.Length - 1);

        while (pos >= 0 && IsIdentifierChar(sql[pos]))
        {
            pos--;
        }

        if (pos < 0 || sql[pos] != '.')
        {
            return null;
        }

        pos--;
        if (pos < 0)
        {
            return null;
        }

        return ExtractIdentifierBackwards(sql, pos);
    }

    /// <summary>
    /// Skips whitespace before the dot, then reads a double-quoted identifier or a run of
    /// identifier characters; anything else, such as a closing parenthesis, gives null.
    /// </summary>
    private static string? ExtractIdentifierBackwards(string sql, int endPos)
    {
        if (endPos < 0)
        {
            return null;
        }

        while (endPos >= 0 && char.IsWhiteSpace(sql[endPos]))
        {
            endPos--;
        }

        if (endPos < 0)
        {
            return null;
        }

        var c = sql[endPos];

        if (c == '"')
        {
            return ExtractQuotedIdentifierBackwards(sql, endPos, '"', '"');
        }

        if (IsIdentifierChar(c))
        {
            var start = endPos;
            while (start > 0 && IsIdentifierChar(sql[start - 1]))
            {
                start--;
            }
            return sql[start..(endPos + 1)];
        }

        return null;
    }

    /// <summary>
    /// Scans left from the closing quote, stepping over doubled quotes. It returns the text between
    /// the quotes with any doubled quotes left doubled, or null when no opening quote is found.
    /// </summary>
    private static string? ExtractQuotedIdentifierBackwards(string sql, int endPos, char openQuote, char closeQuote)
    {
        if (sql[endPos] != closeQuote)
        {
            return null;
        }

        var i = endPos - 1;
        while (i >= 0)
        {
            if (sql[i] == openQuote)
            {
                if (i > 0 && sql[i - 1] == openQuote)
                {
                    i -= 2;
                    continue;
                }

                return sql[(i + 1)..endPos];
            }
            i--;
        }

        return null;
    }

    private static int LastIndexOfWord(string text, string word)
    {
        var pos = text.LastIndexOf(word, StringComparison.Ordinal);
        while (pos >= 0)
        {
            var end = pos + word.Length;
            var startsWord = pos == 0 || !IsIdentifierChar(text[pos - 1]);
            var endsWord = end >= text.Length || !IsIdentifierChar(text[end]);
            if (startsWord && endsWord)
            {
                return pos;
            }

            if (pos == 0)
            {
                return -1;
            }

            pos = text.LastIndexOf(word, pos - 1, StringComparison.Ordinal);
        }

        return -1;
    }

    private static bool IsIdentifierChar(char c)
    {
        return char.IsLetterOrDigit(c) || c == '_' || c == '$';
    }
}
