/*
 * Finds the clause at the cursor for T-SQL by adding TOP, OVER and PARTITION BY to the shared
 * detector. GetCurrentClause checks the parse context's type name first and falls back to the base
 * detector only when nothing matches. The regex patterns reach the base class through
 * GetDialectSpecificPatterns.
 */
using System;
using SqlParser.Core;

namespace SqlParser.Providers.TSql;

/// <summary>
/// T-SQL specific clause detector with support for TOP, OVER, and partition clauses.
/// </summary>
internal class TSqlClauseDetector : SqlClauseDetector
{
    /// <summary>
    /// OVER must be followed by an opening parenthesis to match. The \b boundaries keep TOP from
    /// matching inside a longer word such as STOP.
    /// </summary>
    private static readonly (string Pattern, SqlClause Clause)[] TSqlSpecificPatterns = new[]
    {
        (@"\bPARTITION\s+BY\b", SqlClause.Partition),
        (@"\bOVER\s*\(", SqlClause.Over),
        (@"\bTOP\b", SqlClause.Top),
    };

    /// <summary>
    /// Gets the singleton instance of the T-SQL clause detector.
    /// </summary>
    public static TSqlClauseDetector Instance { get; } = new();

    protected override (string Pattern, SqlClause Clause)[] GetDialectSpecificPatterns()
    {
        return TSqlSpecificPatterns;
    }

    /// <summary>
    /// Determines the current SQL clause from a T-SQL parse context.
    /// Overrides the base method to add dialect-specific context checks.
    /// </summary>
    public override SqlClause GetCurrentClause(object? context, int position)
    {
        if (context == null)
        {
            return SqlClause.Unknown;
        }

        // The type name is matched by case-insensitive substring in the order top, over,
        // partition. A name containing both "over" and "partition" yields Over.
        var contextTypeName = context.GetType().Name;

        // T-SQL specific contexts
        var dialectClause = contextTypeName switch
        {
            _ when contextTypeName.Contains("top", StringComparison.OrdinalIgnoreCase) => SqlClause.Top,
            _ when contextTypeName.Contains("over", StringComparison.OrdinalIgnoreCase) => SqlClause.Over,
            _ when contextTypeName.Contains("partition", StringComparison.OrdinalIgnoreCase) => SqlClause.Partition,
            _ => SqlClause.Unknown
        };

        if (dialectClause != SqlClause.Unknown)
        {
            return dialectClause;
        }

        return base.GetCurrentClause(context, position);
    }
}
