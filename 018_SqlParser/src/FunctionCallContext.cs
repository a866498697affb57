namespace SqlParser;

/// <summary>
/// Information about the function call the cursor is currently within.
/// </summary>
public record FunctionCallContext
{
    /// <summary>
    /// Gets the name of the function. Can be empty string if the only information available for the function is whitespace.
    /// </summary>
    public string FunctionName { get; init; }

    /// <summary>
    /// Gets the schema/owner of the function if available. Only set for user-defined schema functions.
    /// </summary>
    public string Schema { get; init; }

    /// <summary>
    /// Gets whether the cursor is currently inside the function's parameter list (vs just being the function name itself).
    /// </summary>
    public bool IsInsideParameterList { get; init; }

    /// <summary>
    /// Gets the zero-based index of the parameter the cursor is in or after.
    /// </summary>
    public int ParameterIndex { get; init; }

    /// <summary>
    /// Gets the type of function - System (has implicit 'sys' dbo), User (has 'dbo' or user dbo if ReferencedSchemaName is set), 
    /// or Native (a special keyword style function which has no parameters).
    /// </summary>
    public FunctionType FunctionType { get; init; }

    /// <summary>
    /// Gets the offset of the open parenthesis, or -1 if not found/applicable. Only set when IsInsideParameterList is true; otherwise it's -1.
    /// </summary>
    public int OpenParenOffset { get; init; }

    /// <summary>
    /// Gets the offset of the close parenthesis, or null if the function is unterminated.
    /// </summary>
    public int? CloseParenOffset { get; init; }
}
