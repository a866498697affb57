/*
 * Tells by plain text scanning whether the cursor sits inside a function call's argument list, so
 * it works on half-typed SQL. Extract finds the last unclosed parenthesis before the cursor and
 * requires a name, optionally schema-qualified, right before it. It drops bare keywords,
 * classifies the function, and takes the argument index from top-level commas. Only the search for
 * the closing parenthesis looks at text after the cursor.
 */
using System.Text.RegularExpressions;

using SqlParser.Completion;

namespace SqlParser.Providers.TSql;

/// <summary>
/// T-SQL function call context extractor that scans text without requiring a parser.
/// Detects whether the cursor is inside a function call's parameter list.
/// </summary>
/// <remarks>
/// <para><strong>Pragmatic approach:</strong></para>
/// <para>
/// This implementation uses text-scanning rather than full parser traversal.
/// It works with incomplete SQL (which is common during live typing).
/// </para>
/// </remarks>
internal static partial class TSqlFunctionCallContextExtractor
{
    // Regex patterns scanned on the text before the cursor.
    //
    // FunctionCallPattern: an optional schema and a function name at the end of the text
    // that precedes an opening parenthesis.
    [GeneratedRegex(@"(?:(?:\[(?<schema>[^\]]+)\]|(?<schema>[\w]+))\s*\.\s*)?(?:\[(?<func>[^\]]+)\]|(?<func>[\w]+))\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex FunctionCallPattern();

    /// <summary>
    /// Anchored at the end and requiring whitespace, so this matches only when FROM, a JOIN form or
    /// an APPLY form is the last word before the function name; "FROM t, dbo.F" does not match.
    /// </summary>
    [GeneratedRegex(@"\b(FROM|(?:INNER|LEFT|RIGHT|FULL|CROSS)?\s*JOIN|CROSS\s+APPLY|OUTER\s+APPLY)\s+$", RegexOptions.IgnoreCase)]
    private static partial Regex DirectlyAfterFromKeywordPattern();

    /// <summary>
    /// Extracts function call context from T-SQL text at the given position using text-scanning.
    /// </summary>
    public static FunctionCallContext? Extract(
        string sql,
        int position,
        SqlClause? currentClause)
    {
        // Position 0 leaves no text before the cursor, so no parenthesis can be open.
        if (string.IsNullOrEmpty(sql) || position <= 0)
            return null;

        // snippet = text before the cursor
        var snippet = sql[..Math.Min(position, sql.Length)];

        // Find unmatched opening parenthesis preceding the cursor
        var parenInfo = FindUnmatchedOpeningParen(snippet);
        if (parenInfo is null)
            return null;

        // The function name must directly precede the opening parenthesis
        var textBeforeParen = snippet[..parenInfo.Value.OpenParenOffset];
        // The pattern ends in \s*$, so the name must be the last thing before the parenthesis,
        // with spaces allowed. "dbo . Fn (" gives schema dbo and name Fn, while "1 + (" fails and
        // yields null.
        var funcMatch = FunctionCallPattern().Match(textBeforeParen);
        if (!funcMatch.Success)
            return null;

        var functionName = funcMatch.Groups["func"].Value;
        // Requiring a non-empty value keeps a missing schema as null, which both the keyword
        // filter and the type classification test for.
        var schema = funcMatch.Groups["schema"].Success && funcMatch.Groups["schema"].Value.Length > 0
            ? funcMatch.Groups["schema"].Value
            : null;

        // Exclude SQL keywords (only without schema) to avoid false-positives like "SELECT(".
        // With a schema prefix (schema.keyword(, the keyword is definitely a function call —
        // e.g. dbo.Count(. Check the captured func group (without schema prefix) for exclusion.
        if (schema is null && SqlKeywords.Contains(functionName))
            return null;

        // Check if the function name is in a FROM-clause context (table-valued function)
        // by examining whether FROM/JOIN/APPLY directly precedes it (e.g. FROM dbo.Func(...)
        var isInFromClause = IsInFromClauseContext(textBeforeParen, funcMatch.Index);

        // Classify function type
        var functionType = DetermineFunctionType(functionName, schema, currentClause, isInFromClause);

        // Find matching close paren in the full text, which may lie after the cursor.
        var closeIdx = FindMatchingCloseParen(sql, parenInfo.Value.OpenParenOffset);

        // IsInsideParameterList is always true here, because every path without an open
        // parenthesis returned null earlier. CloseParenOffset is null while the call is still
        // unclosed.
        return new FunctionCallContext
        {
            FunctionName = functionName,
            Schema = schema,
            IsInsideParameterList = true,
            ParameterIndex = parenInfo.Value.ParameterIndex,
            FunctionType = functionType,
            OpenParenOffset = parenInfo.Value.OpenParenOffset,
            CloseParenOffset = closeIdx,
        };
    }

    /// <summary>
    /// functionMatchStart is where the schema or name begins, so the keyword test sees what
    /// precedes the whole qualified name. For "SELECT * FROM dbo.GetNums" the prefix is "SELECT *
    /// FROM ", which matches.
    /// </summary>
    private static bool IsInFromClauseContext(string textBeforeFunction, int functionMatchStart)
    {
        // Check if there's a FROM/JOIN keyword directly before the function name (with optional whitespace)
        // Scan back from the function name start
        var prefix = textBeforeFunction[..functionMatchStart];
        return DirectlyAfterFromKeywordPattern().IsMatch(prefix);
    }

    /// <summary>
    /// Finds the last unmatched opening parenthesis preceding the cursor, and counts
    /// top-level commas between that paren and the cursor to determine ParameterIndex.
    /// </summary>
    private static ParenInfo? FindUnmatchedOpeningParen(string text)
    {
        // Find the rightmost unmatched opening paren
        int lastUnmatchedOpen = SqlParser.Core.SqlStringScanner.FindLastUnmatchedOpenParen(text);

        // A negative index from the scanner means every parenthesis before the cursor is already
        // closed.
        if (lastUnmatchedOpen < 0)
            return null;

        // Count top-level commas after the opening paren to determine parameter index
        var parameterIndex = CountCommasInRange(text, lastUnmatchedOpen + 1, text.Length);

        // Example: "SUBSTRING(name, 1, " has two top-level commas after the parenthesis, so
        // ParameterIndex is 2, the third argument.
        return new ParenInfo(
            OpenParenOffset: lastUnmatchedOpen,
            ParameterIndex: parameterIndex);
    }

    /// <summary>
    /// Finds the matching closing parenthesis for a given opening paren, or null if there is none.
    /// </summary>
    private static int? FindMatchingCloseParen(string sql, int openParenOffset)
    {
        var result = SqlParser.Core.SqlStringScanner.FindMatchingCloseParen(sql, openParenOffset);
        // The scanner's negative result becomes null, so callers can tell an unclosed call from a
        // closed one.
        return result >= 0 ? result : null;
    }

    /// <summary>
    /// Counts top-level commas (not inside nested parens or strings) in a text range.
    /// </summary>
    private static int CountCommasInRange(string text, int start, int end)
    {
        // Depth and quote state keep commas inside nested calls or literals out of the count.
        // After the first parenthesis of "COALESCE(f(a, b), 'x,y', " the count is 2.
        var commaCount = 0;
        var depth = 0;
        var inString = false;
        var stringDelim = '\0';

        for (var i = start; i < end; i++)
        {
            var c = text[i];

            // Handle string literals
            if (c is '\'' or '"')
            {
                // A doubled quote is consumed as one unit, whether it is an escape inside a
                // literal or an empty literal outside one, so inString does not change.
                if (i + 1 < end && text[i + 1] == c) // Escaped quote
                {
                    i++;
                    continue;
                }
                // A quote of the other kind inside a literal neither closes nor opens anything, so
                // an apostrophe within a double-quoted text stays part of it.
                if (inString && c == stringDelim)
                {
                    inString = false;
                }
                else if (!inString)
                {
                    inString = true;
                    stringDelim = c;
                }
                continue;
            }

            if (inString)
                continue;

            // Track nesting depth
            if (c == '(')
                depth++;
            else if (c == ')')
                depth--;
            else if (c == ',' && depth == 0)
                commaCount++;
        }

        return commaCount;
    }

    /// <summary>
    /// Checks run in priority order: an aggregate name wins even in FROM. Next, a direct
    /// FROM/JOIN/APPLY prefix or a FROM clause gives table-valued, and then a schema gives scalar.
    /// Example: in a SELECT list "dbo.Fn(" is Scalar and "Fn(" is Undetermined.
    /// </summary>
    private static FunctionType DetermineFunctionType(string functionName, string? schema, SqlClause? currentClause, bool isInFromClause)
    {
        // Aggregate functions
        if (AggregateFunctions.Contains(functionName))
            return FunctionType.Aggregate;

        // Function call directly after FROM keyword (e.g. FROM dbo.GetNums(1,10) AS n)
        if (isInFromClause)
            return FunctionType.TableValued;

        // Function in FROM clause is table-valued
        if (currentClause == SqlClause.From)
            return FunctionType.TableValued;

        // Schema-qualified function (any clause) is scalar
        if (schema is not null)
            return FunctionType.Scalar;

        // Unqualified function: type cannot be determined from text alone
        return FunctionType.Undetermined;
    }

    /// <summary>
    /// The index of the unclosed parenthesis in the text, and the zero-based argument the cursor is
    /// in.
    /// </summary>
    private readonly record struct ParenInfo(int OpenParenOffset, int ParameterIndex);

    // T-SQL aggregate functions (case-insensitive)
    private static readonly HashSet<string> AggregateFunctions = new(StringComparer.OrdinalIgnoreCase)
    {
        "COUNT", "SUM", "AVG", "MIN", "MAX", "STDEV", "STDEVP", "VAR", "VARP", "COUNT_BIG",
        "GROUPING", "GROUPING_ID", "CHECKSUM_AGG", "STRING_AGG", "APPROX_COUNT_DISTINCT"
    };

    // SQL keywords that commonly appear before parentheses but are not functions
    private static readonly HashSet<string> SqlKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        // DML keywords
        "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "IN", "EXISTS", "BETWEEN", "LIKE", "IS", "NULL",
        "AS", "ON", "JOIN", "INNER", "OUTER", "CROSS", "FULL", "GROUP", "ORDER", "BY", "HAVING",
        "UNION", "EXCEPT", "INTERSECT", "INSERT", "INTO", "VALUES", "UPDATE", "SET", "DELETE",
        // DDL and control-flow keywords
        "CREATE", "ALTER", "DROP", "TABLE", "VIEW", "INDEX", "PROCEDURE", "FUNCTION",
        "TRIGGER", "IF", "ELSE", "BEGIN", "END", "WHILE", "CASE", "WHEN", "THEN", "DECLARE",
        "EXEC", "EXECUTE", "RETURN", "RETURNS", "WITH", "AS", "GO", "USE", "PRINT", "RAISERROR", "THROW"
    };
}
