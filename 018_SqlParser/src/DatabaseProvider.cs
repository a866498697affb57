/*
 * Dialects supported; SqlKeywordSuggester picks one keyword configuration per value, defaulting to
 * T-SQL.
 */
namespace SqlParser;

/// <summary>
/// Supported database provider types.
/// </summary>
public enum DatabaseProvider
{
    TSql,
    SQLite,
    PostgreSQL,
    MySQL,
    Oracle
}
