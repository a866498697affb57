namespace SqlParser;

/// <summary>
/// Represents a parse error with position information.
/// </summary>
public class ParseError
{
    /// <summary>
    /// Gets the error message.
    /// </summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Gets the line number where the error occurred (1-based).
    /// </summary>
    public int Line { get; init; }

    /// <summary>
    /// Gets the column number where the error occurred (0-based).
    /// </summary>
    public int Column { get; init; }

    /// <summary>
    /// Gets the offending symbol text, if available.
    /// </summary>
    public string? OffendingSymbol { get; init; }

    /// <summary>
    /// Gets the severity of the error.
    /// </summary>
    public ErrorSeverity Severity { get; init; } = ErrorSeverity.Error;
}
