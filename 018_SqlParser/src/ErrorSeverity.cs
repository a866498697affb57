namespace SqlParser;

/// <summary>
/// Severity level for parse errors.
/// </summary>
public enum ErrorSeverity
{
    /// <summary>
    /// Warning - statement may be valid but has issues (e.g., missing semicolon).
    /// </summary>
    Warning,

    /// <summary>
    /// Error - statement is invalid.
    /// </summary>
    Error,

    /// <summary>
    /// Critical error - parser cannot continue.
    /// </summary>
    Critical
}
