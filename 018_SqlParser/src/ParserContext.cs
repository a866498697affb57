namespace SqlParser;

/// <summary>
/// Context information about the current position in a SQL statement.
/// </summary>
public record ParserContext
{
    /// <summary>
    /// Gets the position in the text (0-based).
    /// </summary>
    public int Position { get; init; }

    /// <summary>
    /// Gets the type of statement being parsed.
    /// </summary>
    public StatementType? StatementType { get; init; }

    /// <summary>
    /// Gets the current clause the cursor is positioned in.
    /// </summary>
    public SqlClause? CurrentClause { get; init; }

    /// <summary>
    /// Gets the tables available at the current position.
    /// </summary>
    public IReadOnlyList<TableReference> AvailableTables { get; init; } = Array.Empty<TableReference>();

    /// <summary>
    /// Gets the columns available at the current position.
    /// </summary>
    public IReadOnlyList<ColumnReference> AvailableColumns { get; init; } = Array.Empty<ColumnReference>();

    /// <summary>
    /// Gets the variables available at the current position.
    /// </summary>
    public IReadOnlyList<VariableReference> AvailableVariables { get; init; } = Array.Empty<VariableReference>();

    /// <summary>
    /// Gets the tokens expected at the current position.
    /// </summary>
    public IReadOnlyList<string> ExpectedTokens { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Gets the partial token at the current position (if in the middle of typing).
    /// </summary>
    public string? PartialToken { get; init; }

    /// <summary>
    /// Gets a value indicating whether the cursor is in a subquery.
    /// </summary>
    public bool IsInSubquery { get; init; }

    /// <summary>
    /// Gets the depth of nested subqueries (0 = main query).
    /// </summary>
    public int SubqueryDepth { get; init; }

    /// <summary>
    /// Gets the table qualifier if the cursor is after a dot (e.g., "table.").
    /// </summary>
    public string? TableQualifier { get; init; }

    /// <summary>
    /// Gets a value indicating whether the cursor is after a dot (completing qualified name).
    /// </summary>
    public bool IsAfterDot => !string.IsNullOrEmpty(TableQualifier);

    /// <summary>
    /// Gets a value indicating whether the cursor is after an '@' sign (completing a variable).
    /// </summary>
    public bool IsAfterAtSign { get; init; }

    /// <summary>
    /// Gets the EXECUTE statement context.
    /// </summary>
    public ExecuteContext? ExecuteContext { get; init; }

    /// <summary>
    /// Gets the function call context (if cursor is inside function parentheses).
    /// </summary>
    public FunctionCallContext? FunctionCallContext { get; init; }

    /// <summary>
    /// Gets the trigger definition context.
    /// </summary>
    public TriggerContext? TriggerContext { get; init; }

    /// <summary>
    /// Gets a value indicating whether stored procedure completion should be provided.
    /// </summary>
    public bool CanCallStoredProcedure =>
        StatementType is null or SqlParser.StatementType.Execute ||
        ExpectedTokens.Any(t =>
            t.Equals("EXEC", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("EXECUTE", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Gets a value indicating whether the cursor is inside a trigger body.
    /// </summary>
    public bool IsInTriggerBody => TriggerContext?.IsInTriggerBody == true;
}
