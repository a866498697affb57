/*
 * Cursor context for the dialects without a grammar (MySQL, Oracle), read from the text alone:
 * statement kind, clause and table qualifier from a text analyzer, and the tables after FROM, JOIN,
 * UPDATE and INSERT INTO from the text-pattern table extractor. The dialect's identifier quotes are
 * turned into brackets first (same length, so offsets hold), the form that extractor reads.
 */
using SqlParser.Providers.TSql;

namespace SqlParser.Core;

internal static class TextContextBuilder
{
    public static ParserContext Build(
        string sql,
        int position,
        char quote,
        Func<string, int, StatementType> detectStatement,
        Func<string, int, SqlClause?> detectClause,
        Func<string, int, string?> detectQualifier)
    {
        var statementType = detectStatement(sql, position);
        var bracketed = ToBrackets(SqlCommentStripper.Strip(sql), quote);

        return new ParserContext
        {
            Position = position,
            StatementType = statementType == StatementType.Unknown ? null : statementType,
            CurrentClause = detectClause(sql, position),
            AvailableTables = TSqlTextPatternTableExtractor.ExtractTablesFromSqlText(bracketed),
            TableQualifier = detectQualifier(sql, position),
            PartialToken = ReadPartialToken(sql, position)
        };
    }

    /// <summary>True when the text ends inside a string or with an unclosed parenthesis.</summary>
    public static bool LooksIncomplete(string sql)
    {
        var stripped = SqlCommentStripper.Strip(sql ?? string.Empty);
        return SqlStringScanner.IsInsideString(stripped + " ", stripped.Length) || SqlTextAnalyzer.CalculateNestingLevel(stripped, stripped.Length) > 0;
    }

    private static string ToBrackets(string sql, char quote)
    {
        var chars = sql.ToCharArray();
        var open = false;
        var inString = false;
        for (var i = 0; i < chars.Length; i++)
        {
            if (chars[i] == '\'' && !open)
                inString = !inString;
            else if (chars[i] == quote && !inString)
            {
                chars[i] = open ? ']' : '[';
                open = !open;
            }
        }
        return new string(chars);
    }

    private static string? ReadPartialToken(string sql, int position)
    {
        var start = position;
        while (start > 0 && SqlTextAnalyzer.IsIdentifierChar(sql[start - 1]))
            start--;
        return start < position ? sql[start..position] : null;
    }
}
