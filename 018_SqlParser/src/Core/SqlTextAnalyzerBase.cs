/*
 * Adds to SqlTextAnalyzer the rules that differ by dialect: the quote characters for identifiers,
 * how to find the last statement boundary, table qualifiers and batch separators.
 * GetCurrentStatement connects these by passing the overridden boundary search into the base
 * static method. The detector relies on this type for both the statement before the cursor and the
 * boundary index.
 */
namespace SqlParser.Core;

/// <summary>
/// Base class for SQL text analyzers that understand dialect-specific identifier and boundary rules.
/// </summary>
internal abstract class SqlTextAnalyzerBase : SqlTextAnalyzer
{
    /// <summary>
    /// Determines if a character is a valid quote character for identifiers in this dialect.
    /// </summary>
    public abstract bool IsQuotedIdentifierChar(char c);

    /// <summary>
    /// Determines if a character can be part of an identifier or is a valid quote character
    /// for the specific dialect.
    /// </summary>
    public bool IsIdentifierOrQuoteChar(char c) => IsIdentifierChar(c) || this.IsQuotedIdentifierChar(c);

    /// <summary>
    /// Finds the last statement boundary before the current statement.
    /// This includes semicolons and may include dialect-specific batch separators.
    /// </summary>
    public abstract int FindLastStatementBoundary(string text);

    /// <summary>
    /// Detects table qualifications.
    /// </summary>
    public abstract string? DetectTableQualifier(string sql, int position);

    /// <summary>
    /// Dialect-specific batch separator keywords (e.g., "GO" for Microsoft SQL Server).
    /// Used by implementations of FindLastStatementBoundary when relevant.
    /// </summary>
    public virtual string[] BatchSeparators => [];

    /// <summary>
    /// Gets the current statement being edited using virtual FindLastStatementBoundary method.
    /// </summary>
    public (string statementText, int statementStart) GetCurrentStatement(
        string sql,
        int position,
        bool stripComments = true)
    {
        // The method group passes the overridden FindLastStatementBoundary, so the subclass's
        // boundary rule decides where the statement starts.
        return GetCurrentStatement(
            sql,
            position,
            this.FindLastStatementBoundary,
            stripComments);
    }
}
