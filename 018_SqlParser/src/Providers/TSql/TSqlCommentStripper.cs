using System.Diagnostics.CodeAnalysis;

namespace SqlParser.Providers.TSql;

/// <summary>
/// Provides utilities for stripping SQL comments from Transact-SQL queries.
/// Thin wrapper around <see cref="Core.SqlCommentStripper"/> preserved to
/// keep the T-SQL provider's public surface stable.
/// </summary>
[SuppressMessage("Naming", "CA1707:Identifiers should not contain underscores",
    Justification = "TSql prefix is used for SQL language compatibility")]
internal static class TSqlCommentStripper
{
    /// <summary>
    /// Strips SQL comments (both single-line -- and multi-line /* */) from the specified SQL query string.
    /// </summary>
    /// <param name="sql">The SQL query string to process.</param>
    /// <returns>The SQL query string with all comments removed.</returns>
    public static string Strip(string sql) => Core.SqlCommentStripper.Strip(sql);
}
