namespace SqlParser.Completion;

/// <summary>
/// Interface for dialect-specific keyword configurations.
/// </summary>
public interface IDialectKeywordConfiguration
{
    /// <summary>
    /// Name of the SQL dialect.
    /// </summary>
    string DialectName { get; }

    /// <summary>
    /// Get keyword suggestions for a specific SQL position.
    /// </summary>
    string[] GetKeywordsForPosition(SqlPosition position);

    /// <summary>
    /// Get rationale for keyword suggestions at a specific position.
    /// </summary>
    string GetRationaleForPosition(SqlPosition position);
}
