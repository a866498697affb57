/*
 * Supplies SQL Server rules to the shared text analyzer: bracket-quoted identifiers, GO as a batch
 * separator, where the current statement starts, and which dotted name precedes the cursor.
 * DetectTableQualifier walks back from the cursor past any partial identifier and a dot. It then
 * calls ExtractIdentifierBackwards repeatedly to collect bracketed or plain name parts. The static
 * members forward to the shared Instance or to SqlTextAnalyzer helpers.
 */
using SqlParser.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using static SqlParser.Core.SqlTextAnalyzer;

namespace SqlParser.Providers.TSql;

/// <summary>
/// T-SQL-specific text analyzer with support for SQL Server's batch separator (GO).
/// </summary>
internal class TSqlTextAnalyzer : SqlTextAnalyzerBase
{
    /// <summary>Shared singleton instance.</summary>
    public static TSqlTextAnalyzer Instance { get; } = new();

    /// <summary>T-SQL identifiers use square brackets.</summary>
    public override bool IsQuotedIdentifierChar(char c) => c is '[' or ']';

    /// <summary>T-SQL uses GO as a batch separator.</summary>
    public override string[] BatchSeparators => ["GO"];

    /// <summary>
    /// Find the last statement boundary in T-SQL text.
    /// Handles semicolons, ELSE and GO batch separators,
    /// with GO checked case-insensitively.
    /// </summary>
    public override int FindLastStatementBoundary(string text)
    {
        int lastSemicolon = text.LastIndexOf(';');

        // T-SQL-specific: IF...ELSE is a compound statement boundary
        var elseMatch = Regex.Match(
            text,
            @"\bELSE\b",
            RegexOptions.IgnoreCase | RegexOptions.RightToLeft);
        while (elseMatch.Success && IsInsideCase(text, elseMatch.Index))
            elseMatch = elseMatch.NextMatch();
        // The boundary is the last letter of ELSE, not its start: in "IF @x=1 SELECT 1 ELSE SEL"
        // ELSE spans 17 to 20, so 20 is used and the statement after it starts at "SEL".
        int lastElse = elseMatch.Success ? elseMatch.Index + elseMatch.Length - 1 : -1;

        // Look for GO at start of line followed by optional count
        // T-SQL uses case-insensitive GO
        var goMatch = Regex.Match(
            text,
            @"(^|[\r\n])[\t ]*GO[\t ]*(\d+)?[\t ]*([\r\n]|$)",
            RegexOptions.IgnoreCase | RegexOptions.RightToLeft);

        int lastGo = -1;
        if (goMatch.Success)
        {
            // The match includes the line break before GO and the one after it, so the index lands
            // on that trailing break, or on the last character of GO or its count at the end of
            // text; "SELECT 1;\nGO\nSEL" gives 12 against the semicolon's 8.
            lastGo = goMatch.Index + goMatch.Length - 1;
        }

        // Kinds that were not found contribute -1, so the result is -1 only when the text has no
        // semicolon, ELSE or GO line.
        return Math.Max(Math.Max(lastSemicolon, lastElse), lastGo);
    }

    /// <summary>True when index lies within an unclosed CASE expression.</summary>
    private static bool IsInsideCase(string text, int index)
    {
        var stack = new Stack<bool>();
        foreach (Match m in Regex.Matches(
            text.Substring(0, index),
            @"'[^']*'|\[[^\]]*\]|\b(CASE|END|BEGIN(?!\s+(TRAN|TRANSACTION|DISTRIBUTED)\b))\b",
            RegexOptions.IgnoreCase))
        {
            // Strings and bracketed names are matched only to be skipped.
            if (!m.Groups[1].Success)
                continue;
            if (m.Value.Equals("END", StringComparison.OrdinalIgnoreCase))
            {
                if (stack.Count > 0) stack.Pop();
            }
            else
            {
                stack.Push(m.Value.Equals("CASE", StringComparison.OrdinalIgnoreCase));
            }
        }
        return stack.Count > 0 && stack.Peek();
    }

    /// <summary>
    /// Detect the table qualifier using T-SQL bracket conventions (<c>[dbo].[Order]</c>),
    /// e.g. returns <c>dbo.Order</c> when the cursor follows <c>[dbo].[Order].</c>.
    /// Returns null when no qualifier precedes the cursor.
    /// </summary>
    public override string? DetectTableQualifier(string sql, int position)
    {
        // Position counts the characters before the cursor; zero, or a value past the end, yields
        // no qualifier.
        if (position <= 0 || position > sql.Length) return null;

        int p = Math.Min(position, sql.Length) - 1;

        // Case 1: cursor is inside an identifier
        if (position < sql.Length && IsIdentifierOrQuoteChar(sql[position]))
        {
            while (p >= 0 && IsIdentifierOrQuoteChar(sql[p])) p--;
            // After the walk p sits just before the identifier; anything there other than a dot
            // means the word is unqualified, as in "SELECT col".
            if (p >= 0 && sql[p] != '.') return null;
        }
        // Case 2: cursor is at the end of an identifier
        else if (p >= 0 && IsIdentifierOrQuoteChar(sql[p]))
        {
            while (p >= 0 && IsIdentifierOrQuoteChar(sql[p])) p--;
            if (p >= 0 && sql[p] != '.') return null;
        }
        else
        {
            // Skip whitespace backwards
            while (p >= 0 && char.IsWhiteSpace(sql[p])) p--;
        }

        // Trace for "FROM [dbo].[Order]." with the cursor at the end: p starts on the dot and
        // skips it, reads "Order", then reads "dbo" after another dot, stops at the space before
        // "[dbo]" and returns "dbo.Order".
        if (p >= 0 && sql[p] == '.')
        {
            p--; // Skip the dot
            while (p >= 0 && char.IsWhiteSpace(sql[p])) p--;
            if (p < 0) return null;

            var parts = new List<string>();
            while (true)
            {
                string? identifier = ExtractIdentifierBackwards(sql, ref p);
                if (identifier == null) break;

                // Parts are read right to left, so each is inserted at the front to keep the
                // written order.
                parts.Insert(0, identifier);

                while (p >= 0 && char.IsWhiteSpace(sql[p])) p--;
                // A part with no dot before it is the leftmost one, which ends the chain.
                if (p < 0 || sql[p] != '.') break;

                p--; // Skip the dot
                while (p >= 0 && char.IsWhiteSpace(sql[p])) p--;
            }

            if (parts.Count > 0)
                return string.Join(".", parts);
        }

        return null;
    }

    /// <summary>Extract an identifier backwards from posToCheck (index of the last identifier character).</summary>
    private string? ExtractIdentifierBackwards(string sql, ref int posToCheck)
    {
        if (posToCheck < 0) return null;

        int endPos = posToCheck;

        // A bracketed part runs back to the nearest '['; the brackets are dropped and posToCheck
        // is left on the character before '['.
        if (sql[posToCheck] == ']')
        {
            int start = sql.LastIndexOf('[', posToCheck - 1);
            if (start >= 0)
            {
                string quoted = sql.Substring(start + 1, posToCheck - start - 1);
                posToCheck = start - 1;
                return quoted;
            }
            return null;
        }

        if (IsIdentifierChar(sql[posToCheck]))
        {
            while (posToCheck >= 0 && IsIdentifierChar(sql[posToCheck]))
                posToCheck--;

            int startPos = posToCheck + 1;
            if (startPos <= endPos)
                return sql.Substring(startPos, endPos - startPos + 1);
        }

        return null;
    }

    public static int CalculateNestingLevel(string text, int position)
        => SqlTextAnalyzer.CalculateNestingLevel(text, position);

    public static int FindLastStatementBoundaryStatic(string text)
        => Instance.FindLastStatementBoundary(text);

    public static (string, int) GetCurrentStatementStatic(string sql, int position, bool stripComments = true)
        => Instance.GetCurrentStatement(sql, position, stripComments);

    public static bool IsIdentifierChar(char c)
        => SqlTextAnalyzer.IsIdentifierChar(c);

    public static bool IsQuotedIdentifierCharStatic(char c)
        => Instance.IsQuotedIdentifierChar(c);

    public static bool IsIdentifierOrQuoteCharStatic(char c)
        => Instance.IsIdentifierOrQuoteChar(c);

    public static string? DetectTableQualifierStatic(string sql, int position)
        => Instance.DetectTableQualifier(sql, position);
}
