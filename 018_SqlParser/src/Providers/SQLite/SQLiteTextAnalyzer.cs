/*
 * Works out, from raw text, what the cursor sits in for SQLite autocompletion: the statement type,
 * the current clause, and a table qualifier typed just before it. The first two cut the text at
 * the cursor, pass it through SqlStringScanner.ExtractInnermostContext, upper-case it, and pick
 * whichever keyword starts last. Qualifier detection scans backwards over a partial identifier and
 * a dot, then reads the name before the dot, quoted or plain. Nothing is stored, and one shared
 * instance is exposed through Instance.
 */
using LINQPad.SqlParser.Generated;
using Antlr4.Runtime;
using SqlParser.Core;
using System;
using System.Linq;

namespace SqlParser.Providers.SQLite;

/// <summary>
/// Shared text-based SQL analysis for SQLite.
/// All methods are stateless pure functions, accessed via a static singleton.
/// </summary>
internal sealed class SQLiteTextAnalyzer
{
    /// <summary>
    /// A private constructor makes Instance the only instance.
    /// </summary>
    private SQLiteTextAnalyzer() { }

    public static SQLiteTextAnalyzer Instance { get; } = new();

    /// <summary>
    /// Determines the statement type at the given position using text analysis.
    /// </summary>
    public StatementType DetectStatementType(string sql, int position)
    {
        if (string.IsNullOrWhiteSpace(sql))
            return StatementType.Unknown;

        // A position past the end uses the whole text; position must not be negative.
        var textBeforeCursor = position <= sql.Length ? sql[..position] : sql;
        var upperText = SqlParser.Core.SqlStringScanner
            .ExtractInnermostContext(textBeforeCursor)
            .ToUpperInvariant();

        // Example: for INSERT INTO t SELECT a FROM s, SELECT starts at 14, after INSERT at 0, so
        // the result is Select.
        var selectIndex = LastIndexOfWord(upperText, "SELECT");
        var insertIndex = LastIndexOfWord(upperText, "INSERT");
        var updateIndex = LastIndexOfWord(upperText, "UPDATE");
        var deleteIndex = LastIndexOfWord(upperText, "DELETE");
        var createIndex = LastIndexOfWord(upperText, "CREATE");
        var dropIndex = LastIndexOfWord(upperText, "DROP");
        var alterIndex = LastIndexOfWord(upperText, "ALTER");

        var maxIndex = Math.Max(selectIndex, Math.Max(insertIndex, Math.Max(updateIndex,
            Math.Max(deleteIndex, Math.Max(createIndex, Math.Max(dropIndex, alterIndex))))));

        if (maxIndex < 0)
            return StatementType.Unknown;

        // None of these keywords is a prefix of another, so at most one index equals maxIndex.
        if (maxIndex == selectIndex) return StatementType.Select;
        if (maxIndex == insertIndex) return StatementType.Insert;
        if (maxIndex == updateIndex) return StatementType.Update;
        if (maxIndex == deleteIndex) return StatementType.Delete;
        if (maxIndex == createIndex) return StatementType.Create;
        if (maxIndex == dropIndex) return StatementType.Drop;
        if (maxIndex == alterIndex) return StatementType.Alter;

        return StatementType.Unknown;
    }

    /// <summary>
    /// Detects the SQL clause at the given position using text analysis.
    /// </summary>
    public SqlClause? DetectClause(string sql, int position)
    {
        if (string.IsNullOrWhiteSpace(sql))
            return null;

        var textBeforeCursor = position <= sql.Length ? sql[..position] : sql;
        var upperText = SqlParser.Core.SqlStringScanner
            .ExtractInnermostContext(textBeforeCursor)
            .ToUpperInvariant();

        // Example: for SELECT a FROM t WHERE b, WHERE starts last, so the clause is Where. LIMIT
        // is reported as OrderBy.
        var orderByIndex = upperText.LastIndexOf("ORDER BY");
        var groupByIndex = upperText.LastIndexOf("GROUP BY");
        var havingIndex = upperText.LastIndexOf("HAVING");
        var whereIndex = upperText.LastIndexOf("WHERE");
        var onIndex = FindLastOnKeyword(upperText);
        var joinIndex = FindLastJoinKeyword(upperText);
        var fromIndex = upperText.LastIndexOf("FROM");
        var selectIndex = upperText.LastIndexOf("SELECT");
        var setIndex = LastIndexOfWord(upperText, "SET");
        var valuesIndex = upperText.LastIndexOf("VALUES");
        var intoIndex = upperText.LastIndexOf("INTO");
        var limitIndex = upperText.LastIndexOf("LIMIT");

        // The clause whose keyword starts latest wins.
        var candidates = new[]
        {
            (orderByIndex, SqlClause.OrderBy),
            (limitIndex, SqlClause.OrderBy),
            (havingIndex, SqlClause.Having),
            (groupByIndex, SqlClause.GroupBy),
            (whereIndex, SqlClause.Where),
            (onIndex, SqlClause.On),
            (joinIndex, SqlClause.Join),
            (fromIndex, SqlClause.From),
            (setIndex, SqlClause.Set),
            (valuesIndex, SqlClause.Values),
            (selectIndex, SqlClause.Select),
            (intoIndex, SqlClause.Into),
        };

        var bestMatch = candidates
            .Where(x => x.Item1 >= 0)
            .OrderByDescending(x => x.Item1)
            .FirstOrDefault();

        if (bestMatch.Item1 < 0)
            return null;

        return bestMatch.Item2;
    }

    private static int LastIndexOfWord(string text, string word)
    {
        var index = text.LastIndexOf(word, StringComparison.Ordinal);
        while (index >= 0)
        {
            var end = index + word.Length;
            if ((index == 0 || !IsIdentifierChar(text[index - 1])) &&
                (end >= text.Length || !IsIdentifierChar(text[end])))
                return index;
            if (index == 0)
                return -1;
            index = text.LastIndexOf(word, index + word.Length - 2, StringComparison.Ordinal);
        }

        return -1;
    }

    private static int FindLastOnKeyword(string upperSql)
    {
        // ON counts only as a word between spaces. Adding one points at the O, not the leading
        // space.
        var onIndex = upperSql.LastIndexOf(" ON ");
        if (onIndex >= 0)
            return onIndex + 1;

        // An ON that ends the text is recognized with just a leading space. Example: for text of
        // length 10 ending in " ON", the result is 8, the O.
        if (upperSql.EndsWith(" ON"))
            return upperSql.Length - 2;

        return -1;
    }

    private static int FindLastJoinKeyword(string upperSql)
    {
        var keywords = new[]
        {
            "CROSS JOIN", "NATURAL JOIN", "LEFT OUTER JOIN",
            "RIGHT OUTER JOIN", "FULL OUTER JOIN",
            "LEFT JOIN", "RIGHT JOIN", "INNER JOIN", "JOIN"
        };

        // The bare JOIN search also hits the JOIN inside each compound form, which starts later
        // than that form. The result is therefore the start of the last JOIN word.
        var lastIndex = -1;
        foreach (var keyword in keywords)
        {
            var index = upperSql.LastIndexOf(keyword);
            if (index > lastIndex)
                lastIndex = index;
        }

        return lastIndex;
    }

    /// <summary>
    /// Detects if the text before the cursor ends with a table qualifier (e.g., "u." before cursor).
    /// Returns the qualifier (table name or alias) or null if not found.
    /// </summary>
    public string? DetectTableQualifier(string sql, int position)
    {
        // An empty text or a cursor at or before the start yields null. The index is clamped to
        // the last character.
        if (string.IsNullOrEmpty(sql) || position <= 0)
            return null;

        var i = Math.Min(position - 1, sql.Length - 1);

        // Skip trailing partial identifier characters
        while (i >= 0 && IsIdentifierChar(sql[i]))
            i--;

        // Must have a dot
        if (i < 0 || sql[i] != '.')
            return null;

        // Move past the dot, extract identifier (handle possible whitespace before the dot)
        i--;
        // A dot at the very start has no name before it.
        if (i < 0)
            return null;

        // Extract identifier, possibly quoted
        return ExtractIdentifierBackwards(sql, i);
    }

    /// <summary>
    /// Extracts a possibly quoted identifier by scanning backwards.
    /// </summary>
    private static string? ExtractIdentifierBackwards(string sql, int endPos)
    {
        // Skip any trailing whitespace
        while (endPos >= 0 && char.IsWhiteSpace(sql[endPos]))
            endPos--;

        // Whitespace before the dot is allowed, so "u . na" still yields u.
        if (endPos < 0)
            return null;

        var ch = sql[endPos];

        // Quoted identifiers
        if (ch == '"') return ExtractQuotedIdentifierBackwards(sql, endPos, '"', '"');
        if (ch == '`') return ExtractQuotedIdentifierBackwards(sql, endPos, '`', '`');
        if (ch == ']') return ExtractQuotedIdentifierBackwards(sql, endPos, '[', ']');

        // Regular identifier: scan backwards for identifier chars
        if (!IsIdentifierChar(ch))
            return null;

        // Example: for SELECT u.na with the cursor after na, na is skipped, the dot found, and
        // this scan returns u.
        var start = endPos;
        while (start > 0 && IsIdentifierChar(sql[start - 1]))
            start--;

        return sql.Substring(start, endPos + 1 - start);
    }

    /// <summary>
    /// Extracts a quoted identifier (double-quoted "name", backtick `name`, or bracketed [name]) by scanning backwards.
    /// </summary>
    private static string? ExtractQuotedIdentifierBackwards(string sql, int endPos, char openQuote, char closeQuote)
    {
        // Example: for "my""col", the doubled quote is skipped and the text between the outer
        // quotes, my""col, is returned with escapes still doubled.
        if (sql[endPos] != closeQuote)
            return null;

        var pos = endPos - 1;
        while (pos >= 0)
        {
            if (sql[pos] == openQuote)
            {
                // Check if it's a doubled/escaped quote
                if (pos > 0 && sql[pos - 1] == openQuote)
                {
                    // Escaped quote, continue searching backwards
                    pos -= 2; // Skip both quote chars
                    continue;
                }
                // Found the opening quote
                return sql.Substring(pos + 1, endPos - pos - 1);
            }
            pos--;
        }

        // Reaching the start without an opening quote yields null.
        return null;
    }

    private static bool IsIdentifierChar(char c)
    {
        // Letters and digits in the char.IsLetterOrDigit sense, plus underscore.
        return char.IsLetterOrDigit(c) || c == '_';
    }
}
