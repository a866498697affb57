namespace SqlParser;

/// <summary>
/// Core interface for SQL parsing across all supported dialects.
/// </summary>
public interface ISqlParser
{
    /// <summary>
    /// Parse SQL text, return statements and errors.
    /// </summary>
    ParseResult Parse(string sql);

    /// <summary>
    /// Get context at cursor position for autocomplete.
    /// </summary>
    ParserContext GetContextAtPosition(string sql, int position);

    /// <summary>
    /// The database provider type this parser handles.
    /// </summary>
    DatabaseProvider Provider { get; }

    /// <summary>
    /// Whether an identifier needs escaping for this dialect.
    /// </summary>
    bool RequiresEscaping(string identifier);

    /// <summary>
    /// Escape identifier for this dialect (e.g., [column] for TSQL).
    /// </summary>
    string EscapeIdentifier(string identifier);

    /// <summary>
    /// Escape identifier if required by this dialect's reserved word rules.
    /// </summary>
    string EscapeIfNeeded(string identifier);

    /// <summary>
    /// Whether a word is a reserved keyword in this dialect.
    /// </summary>
    bool IsReservedKeyword(string word);
}
