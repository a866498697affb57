/*
 * Guesses the kind of T-SQL statement at the cursor from text alone. Detect first asks the base
 * detector for standard keywords, including the EXEC/EXECUTE and DECLARE patterns supplied through
 * GetDialectSpecificPatterns. Only when that finds nothing does it test the current statement, and
 * the comment-free text from the last boundary onward, for a bare procedure call such as
 * "dbo.GetUser @id = 1". A lone name is also reported as Execute, leaving the caller to rule out
 * tables, aliases and type names.
 */
namespace SqlParser.Providers.TSql;

using SqlParser.Core;
using System;
using System.Text.RegularExpressions;

/// <summary>
/// T-SQL-specific text-based statement detector.
/// Handles T-SQL patterns like EXEC, DECLARE and implicit procedure execution without requiring ANTLR parsing.
/// </summary>
internal class TSqlTextBasedStatementDetector : SqlStatementDetector
{
    /// <summary>Shared singleton instance.</summary>
    public static TSqlTextBasedStatementDetector Instance { get; } = new();

    // T-SQL-specific patterns — override base patterns where T-SQL adds variants (EXEC/EXECUTE, DECLARE)
    private static readonly (string Pattern, StatementType Type)[] TSqlSpecificPatterns =
    [
        (@"\bEXEC(UTE)?\b", StatementType.Execute),
        (@"\bDECLARE\b", StatementType.Declare),
    ];

    /// <summary>T-SQL-specific patterns override base patterns where T-SQL has variants (EXEC/EXECUTE).</summary>
    protected override (string Pattern, StatementType Type)[] GetDialectSpecificPatterns() => TSqlSpecificPatterns;

    // T-SQL-specific pattern for implicit execution with parameters (Table-Valued contexts)
    // Matches: [schema.]CommandName followed by parameter list (@param = value, @param, ...)
    private const string IdentifierPattern = @"(\[[^\]]+\]|[\w]+)";
    private static readonly Regex ImplicitExecWithParamsPattern = new(
        @"^[\s]*((\[[^\]]+\]|[\w]+)\.)?[\s]*(\[[^\]]+\]|[\w]+)[\s]+(@[\w]+[\s]*=|'|[\d]|NULL\b|@[\w]+[\s]*,)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // T-SQL-specific pattern for possible implicit execution without parameters
    // Matches: [schema.]CommandName at end of string (new/incomplete statement)
    // Used with context checks to distinguish from aliases/UDTs
    private static readonly Regex ImplicitExecPossiblePattern = new(
        @"^[\s]*((\[[^\]]+\]|[\w]+)\.)?(\[[^\]]+\]|[\w]+)[\s]*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <inheritdoc />
    public override StatementType? Detect(
        string sql,
        int position,
        SqlTextAnalyzerBase textAnalyzer)
    {
        // First try base detection (standard keywords)
        var result = base.Detect(sql, position, textAnalyzer);
        // A keyword hit from the base detector always wins over the implicit-call guesses below.
        if (result.HasValue)
            return result;

        // Then try T-SQL-specific detection
        int pos = Math.Max(0, Math.Min(position, sql.Length));
        // pos is clamped to the text so the slice sql[..pos] below cannot go out of range; current
        // is the statement containing the cursor.
        string current = textAnalyzer.GetCurrentStatement(sql, pos).statementText;

        // Build a clean version of the SQL where all comments are replaced with whitespace.
        // This prevents commented-out parameter lines from triggering implicit exec detection.
        string cleanSql = SqlCommentStripper.Strip(sql);

        // Compute statement boundary on the comment-stripped text to avoid false boundaries
        // from ';' or 'GO' that only exist inside comments.
        int lastBoundary = textAnalyzer.FindLastStatementBoundary(SqlCommentStripper.Strip(sql[..pos]));
        // The boundary found in the stripped prefix is used as an index into cleanSql, which holds
        // only because stripping keeps each character at its original position; with no boundary
        // the context starts at 0.
        int start = lastBoundary >= 0 ? lastBoundary + 1 : 0;
        if (start > cleanSql.Length) start = cleanSql.Length;
        // statementContext runs from the boundary to the end of the text, so it also sees lines
        // after the cursor, such as parameters typed below the procedure name.
        string statementContext = cleanSql[start..];

        // Check for implicit execution patterns (T-SQL-specific)
        // Pattern 1: [schema.]ProcName followed by parameters on the current line
        if (LooksLikeImplicitExecution(current) || LooksLikeImplicitExecution(statementContext))
            return StatementType.Execute;

        // Pattern 2: [schema.]ProcName alone - but needs context verification
        // This requires parsing/semantic-model context to safely distinguish
        // procedure names vs table names vs aliases vs UDT names
        if (LooksLikePossibleImplicitExecution(current))
            return StatementType.Execute;  // Optimistically return, let caller verify with context

        // No implicit execution pattern detected
        return null;
    }

    /// <summary>
    /// Checks whether the given text looks like an implicit procedure execution with parameters.
    /// </summary>
    internal static bool LooksLikeImplicitExecution(string? text)
    {
        // Blank or null text is rejected before the regex, so it never counts as a call.
        if (string.IsNullOrWhiteSpace(text))
            return false;

        return ImplicitExecWithParamsPattern.IsMatch(text);
    }

    /// <summary>
    /// Checks whether the text looks like a possible implicit procedure execution without parameters.
    ///
    /// Examples:
    ///   "GetUserName" -> true
    ///   "schema.GetUserName" -> true
    ///   "[dbo].[GetUserName]" -> true
    ///
    /// Use this with context checks to distinguish procedures from tables/aliases/UDT calls.
    /// </summary>
    internal static bool LooksLikePossibleImplicitExecution(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // The whole text must be one name with an optional schema and surrounding whitespace, so
        // "dbo.GetUser" matches but "GetUser x" does not.
        return ImplicitExecPossiblePattern.IsMatch(text);
    }

    /// <summary>
    /// Detects the statement type using the T-SQL text analyzer.
    /// </summary>
    public static StatementType? Detect(string sql, int position)
        => Instance.Detect(sql, position, TSqlTextAnalyzer.Instance);
}
