/*
 * Works out which kind of SQL statement the cursor is in by matching keyword regexes,
 * case-insensitively, against comment-stripped text. Detect first looks at the statement from the
 * last boundary up to the cursor, which the analyzer supplies, and takes the earliest keyword
 * there. If that finds nothing, it looks at the text from the boundary to the end of the SQL and
 * tries keywords in priority order, then WITH, then SET. Subclasses can put dialect patterns ahead
 * of the standard ones by overriding GetDialectSpecificPatterns.
 */
namespace SqlParser.Core;

using System.Text.RegularExpressions;

internal class SqlStatementDetector
{
    /// <summary>
    /// Statement keyword patterns in priority order.
    /// Override GetDialectSpecificPatterns() to add dialect-specific keywords.
    /// More specific patterns (like those with WITH) should come first.
    /// </summary>
    protected static readonly (string Pattern, StatementType Type)[] StandardStatementPatterns = new[]
    {
        (@"\bSELECT\b", StatementType.Select),
        (@"\bINSERT\b", StatementType.Insert),
        (@"\bUPDATE\b", StatementType.Update),
        (@"\bDELETE\b", StatementType.Delete),
        (@"\bMERGE\b", StatementType.Merge),
        (@"\bCREATE\b", StatementType.Create),
        (@"\bALTER\b", StatementType.Alter),
        (@"\bDROP\b", StatementType.Drop),
        (@"\bTRUNCATE\b", StatementType.Truncate),
    };

    /// <summary>
    /// Shared default detector, which holds no state; a subclass with dialect patterns needs its
    /// own instance for them to apply.
    /// </summary>
    public static SqlStatementDetector Instance { get; } = new SqlStatementDetector();

    /// <summary>
    /// Dialect patterns go first so that the priority-order search in
    /// FindFirstStatementKeywordWithPosition tries them before the standard keywords. When there
    /// are none, the shared static array is returned as is.
    /// </summary>
    protected virtual (string Pattern, StatementType Type)[] GetAllStatementPatterns()
    {
        var dialectPatterns = GetDialectSpecificPatterns();
        if (dialectPatterns.Length == 0)
            return StandardStatementPatterns;

        // Builds a new array on every call, since the dialect list may differ per subclass.
        return [.. dialectPatterns, .. StandardStatementPatterns];
    }

    protected virtual (string Pattern, StatementType Type)[] GetDialectSpecificPatterns()
        => [];

    /// <summary>
    /// Returns null for null or empty sql, and when no statement keyword, WITH or SET is found.
    /// </summary>
    public virtual StatementType? Detect(string sql, int position, SqlTextAnalyzerBase textAnalyzer)
    {
        if (string.IsNullOrEmpty(sql))
            return null;

        // Clamps the cursor into range; for example, position 50 on 20 characters gives 20, and -3
        // gives 0.
        var cursor = Math.Max(0, Math.Min(position, sql.Length));

        // Get current statement (before cursor) - the keyword that starts the statement at cursor position
        var (statementAtCursor, _) = textAnalyzer.GetCurrentStatement(sql, cursor, stripComments: true);

        // Find the first statement keyword in the portion before cursor
        if (FindFirstStatementKeyword(statementAtCursor) is { } typeAtCursor)
            return typeAtCursor;

        // Fallback for cursor in middle/before unfinished statement - search full SQL
        var strippedSql = SqlCommentStripper.Strip(sql);

        // Find statement boundary by looking at text before cursor
        var statementStart = textAnalyzer.FindLastStatementBoundary(SqlCommentStripper.Strip(sql[..cursor]));
        // A result of -1 means no boundary, so the search starts at 0. The index comes from the
        // stripped prefix but is applied to the stripped full text, so it is clamped to that
        // text's length.
        var statementStartActual = statementStart >= 0 ? statementStart + 1 : 0;
        if (statementStartActual > strippedSql.Length)
            statementStartActual = strippedSql.Length;

        // Unlike statementAtCursor, this slice runs past the cursor. A keyword typed after the
        // cursor, as in ";| SELECT a", is still found.
        var statementText = strippedSql[statementStartActual..];

        // Find the first matching statement keyword in the statement
        if (FindFirstStatementKeywordWithPosition(statementText, statementStartActual, cursor) is { } type)
            return type;

        // Reached only when statementText matched no pattern. Here a WITH anywhere therefore
        // yields StatementType.With.
        if (DetectWithStatement(statementAtCursor, statementText) is { } withType)
            return withType;

        // Report SET when SET is the statement keyword (not inside other phrases)
        if (Regex.IsMatch(statementAtCursor, @"\bSET\b", RegexOptions.IgnoreCase)
            || Regex.IsMatch(statementText, @"\bSET\b", RegexOptions.IgnoreCase))
        {
            // SET is tested last, so in "UPDATE t SET" Update has already been returned above.
            return StatementType.Set;
        }

        return null;
    }

    /// <summary>
    /// Picks the keyword that appears earliest rather than the first in the list; for "INSERT INTO
    /// t SELECT", Insert at 0 beats Select at 14. Because the test is a strict less-than, on equal
    /// indexes the pattern earlier in the list wins.
    /// </summary>
    protected StatementType? FindFirstStatementKeyword(string text)
    {
        StatementType? result = null;
        var earliestPosition = int.MaxValue;

        // Find ALL statement keyword matches and pick the one at the EARLIEST position
        // This ensures we get the statement that's actually being typed at cursor position
        foreach (var (pattern, type) in GetAllStatementPatterns())
        {
            var match = Regex.Match(text, pattern, RegexOptions.IgnoreCase);
            if (match.Success && match.Index < earliestPosition)
            {
                earliestPosition = match.Index;
                result = type;
            }
        }

        return result;
    }

    /// <summary>
    /// Picks by list order, not by position; for "INSERT INTO t SELECT" this returns Select,
    /// because SELECT is listed before INSERT.
    /// </summary>
    protected StatementType? FindFirstStatementKeywordWithPosition(string text, int textStartInFullSql, int cursorPosition)
    {
        // Return the first pattern, in priority order, that matches anywhere in the text after the boundary
        foreach (var (pattern, type) in GetAllStatementPatterns())
        {
            var match = Regex.Match(text, pattern, RegexOptions.IgnoreCase);
            if (match.Success)
            {
                return type;
            }
        }

        return null;
    }

    /// <summary>
    /// With WITH before the cursor, the keyword of the whole statement wins; otherwise the search
    /// starts at the first WITH in the statement. In both cases With is the fallback.
    /// </summary>
    protected StatementType? DetectWithStatement(string textBeforeCursor, string fullStatementText)
    {
        // Check if the text before the cursor contains WITH (CTE - Common Table Expression)
        if (Regex.Match(textBeforeCursor, @"\bWITH\b", RegexOptions.IgnoreCase).Success)
        {
            return FindFirstStatementKeyword(fullStatementText) ?? StatementType.With;
        }

        // Check full statement text for WITH statement
        var fullWithMatch = Regex.Match(fullStatementText, @"\bWITH\b", RegexOptions.IgnoreCase);
        if (fullWithMatch.Success)
        {
            // Slicing at WITH ignores any keyword that comes before it in the statement.
            var textFromWith = fullStatementText[fullWithMatch.Index..];
            return FindFirstStatementKeyword(textFromWith) ?? StatementType.With;
        }

        return null;
    }
}
