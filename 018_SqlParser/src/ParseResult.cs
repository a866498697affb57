using Antlr4.Runtime.Tree;

namespace SqlParser;

/// <summary>
/// Result of parsing a SQL statement.
/// </summary>
public class ParseResult
{
    /// <summary>
    /// Gets the syntax tree if parsing was successful.
    /// </summary>
    public IParseTree? SyntaxTree { get; init; }

    /// <summary>
    /// Gets a value indicating whether parsing succeeded.
    /// </summary>
    public bool IsSuccess { get; init; }

    /// <summary>
    /// Gets a value indicating whether the SQL is incomplete (has partial tokens at the end).
    /// </summary>
    public bool IsIncomplete { get; init; }

    /// <summary>
    /// Gets the list of parse errors.
    /// </summary>
    public IReadOnlyList<ParseError> Errors { get; init; } = Array.Empty<ParseError>();

    /// <summary>
    /// Gets the original SQL text that was parsed.
    /// </summary>
    public string SqlText { get; init; } = string.Empty;
}
