namespace SqlParser.Core;

using System;

/// <summary>
/// Reusable SQL text analysis utilities for statement detection and parsing.
/// This class provides common methods for analyzing SQL structure at the text level,
/// including nesting level calculation, statement boundary detection, and
/// current statement identification.
/// </summary>
internal class SqlTextAnalyzer
{
    /// <summary>
    /// Calculates the nesting level at the specified position by tracking
    /// parentheses, strings, and comments.
    /// </summary>
    public static int CalculateNestingLevel(string text, int position)
    {
        var level = 0;
        var inString = false;
        var stringChar = '\0';

        // Only text before the position counts; for "SELECT (a, (b" at its end, the result is 2.
        // Extra ')' can make the level negative.
        for (var i = 0; i < position && i < text.Length; i++)
        {
            var c = text[i];

            // Handle line comments
            if (!inString && c == '-' && i + 1 < text.Length && text[i + 1] == '-')
            {
                // Line comment - skip to end of line
                while (i < position && i < text.Length && text[i] != '\n')
                    i++;
                continue;
            }

            if (!inString && c == '/' && i + 1 < text.Length && text[i + 1] == '*')
            {
                // Block comment - skip to */
                i += 2;
                // The scan is not limited by the position. An unterminated comment runs to the end
                // of the text.
                while (i + 1 < text.Length && !(text[i] == '*' && text[i + 1] == '/'))
                    i++;
                i++;
                continue;
            }

            // Handle string boundaries - check for doubled quotes
            if (c == '\'' || c == '"')
            {
                // An escaped pair is recognised only inside an open string; a closing quote
                // followed by the same quote stays in the string.
                if (inString && c == stringChar)
                {
                    // Check for doubled quote escape
                    if (i + 1 < text.Length && text[i + 1] == c)
                        i++; // Skip the doubled quote
                    else
                        inString = false;
                }
                else if (!inString)
                {
                    inString = true;
                    stringChar = c;
                }
                continue;
            }

            // Don't count parens inside strings or C-style comments
            if (inString) continue;

            if (c == '(')
                level++;
            else if (c == ')')
                level--;
        }

        return level;
    }

    /// <summary>
    /// Determines if a character can be part of an identifier.
    /// </summary>
    public static bool IsIdentifierChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    /// <summary>
    /// Gets the current statement being edited (from last statement boundary to cursor).
    /// </summary>
    /// <param name="sql">The SQL text.</param>
    /// <param name="position">The cursor position.</param>
    /// <param name="boundaryFinder">Function to find the last statement boundary position.</param>
    /// <param name="stripComments">Whether to strip comments before analysis.</param>
    /// <returns>A tuple of the current statement text and its start position.</returns>
    public static (string statementText, int statementStart) GetCurrentStatement(
        string sql,
        int position,
        Func<string, int> boundaryFinder,
        bool stripComments = true)
    {
        if (string.IsNullOrEmpty(sql))
            return (string.Empty, 0);

        // Out-of-range positions are clamped to the text, as in the detector.
        var cursor = Math.Max(0, Math.Min(position, sql.Length));
        var textBeforeCursor = sql[..cursor];

        if (stripComments)
            textBeforeCursor = SqlCommentStripper.Strip(textBeforeCursor);

        var lastStatementStart = boundaryFinder(textBeforeCursor);
        // The boundary finder returns the index of the boundary character, and +1 starts just
        // after it. Its -1 result means no boundary and gives 0; for "SELECT 1; SEL", boundary 8
        // gives start 9.
        var statementStart = lastStatementStart >= 0 ? lastStatementStart + 1 : 0;
        if (statementStart > textBeforeCursor.Length)
            statementStart = textBeforeCursor.Length;

        // The returned start is measured in the text before whitespace trimming, and in stripped
        // coordinates when comments were removed.
        var statement = textBeforeCursor[statementStart..];
        // Trim leading whitespace only, preserve trailing whitespace for context analysis
        statement = statement.TrimStart();

        return (statement, statementStart);
    }
}
