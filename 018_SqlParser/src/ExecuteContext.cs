namespace SqlParser;

/// <summary>
/// Represents context information for SQL EXECUTE/EXEC statements.
/// </summary>
public record ExecuteContext
{
    /// <summary>
    /// Gets a value indicating whether the parser is expecting a procedure name.
    /// True when in an EXECUTE/EXEC statement and no procedure name has been specified yet.
    /// </summary>
    public bool IsExpectingProcedureName { get; init; }

    /// <summary>
    /// Gets a value indicating whether the parser is expecting parameters.
    /// True when a procedure name has been preceeded by a schema and is the last text before the cursor.
    /// </summary>
    public bool IsExpectingParameters { get; init; }

    /// <summary>
    /// Gets the stored procedure name if it's already been specified in the EXECUTE statement.
    /// </summary>
    public string ProcedureName { get; init; }

    /// <summary>
    /// Gets the database name if specified in fully-qualified form.
    /// </summary>
    public string Schema { get; init; }

    /// <summary>
    /// Gets a value indicating whether the cursor is within the procedure name portion.
    /// True if ProcedureName != "" and the cursor is in the middle of the procedure name.
    /// </summary>
    public bool IsCursorInProcedureName { get; init; }

    /// <summary>
    /// Gets a value indicating whether the cursor is within the schema portion.
    /// </summary>
    public bool IsCursorInSchema { get; init; }

    /// <summary>
    /// Gets a value indicating whether the cursor is after a schema portion was specified and 
    /// the current cursor is the last text in the editor.
    /// </summary>
    public bool IsAfterSchemaDot { get; init; }

    /// <summary>
    /// Gets the return variable name if a variable is being used to capture the result of the call.
    /// </summary>
    public string ReturnVariable { get; init; }

    /// <summary>
    /// Gets a value indicating whether this is an explicit EXECUTE statement.
    /// False if we're in the identifier chain parser path and aren't sure it was a
    /// procedure execution or not.
    /// </summary>
    public bool IsExplicitExecution { get; init; }

    /// <summary>
    /// Gets how confident the parser is that this context is a procedure execution context.
    /// Explicit = IsExplicitExecution is true. TextOnly = There is a stored procedure execution match via regex,
    /// but only for complete procedure executions and can't differentiate between overloaded procedures with 
    /// different parameters. Unlikely = Only if IsExecuteContext = true and no EXEC/EXECUTE, no procedure, 
    /// but the procedure execution searches for input after an equals found.
    /// </summary>
    public ExecuteContextConfidence Confidence { get; init; }
}
