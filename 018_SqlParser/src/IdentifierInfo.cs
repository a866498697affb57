using System.Diagnostics.CodeAnalysis;
using SqlParser.Completion;

namespace SqlParser;

/// <summary>
/// Information about an identifier found in SQL text.
/// </summary>
public record IdentifierInfo
{
    /// <summary>
    /// Gets the identifier text as it appears in the SQL.
    /// </summary>
    public required string Text { get; init; }

    /// <summary>
    /// Gets the 0-based start position in the SQL text.
    /// </summary>
    public int Start { get; init; }

    /// <summary>
    /// Gets the length of the identifier text.
    /// </summary>
    public int Length { get; init; }

    /// <summary>
    /// Gets the kind of identifier (table, column, variable, etc.).
    /// </summary>
    public IdentifierKind Kind { get; init; }

    /// <summary>
    /// Gets the resolved table reference, if this identifier refers to a table.
    /// </summary>
    public TableReference? ResolvedTable { get; init; }

    /// <summary>
    /// Gets the resolved column reference, if this identifier refers to a column.
    /// </summary>
    public ColumnReference? ResolvedColumn { get; init; }

    /// <summary>
    /// Gets the resolved variable reference, if this identifier refers to a variable.
    /// </summary>
    public VariableReference? ResolvedVariable { get; init; }

    /// <summary>
    /// Gets the resolved built-in function, if this identifier refers to a built-in function.
    /// </summary>
    public BuiltInFunctionInfo? ResolvedBuiltInFunction { get; init; }

    /// <summary>
    /// Gets the resolved schema function, if this identifier refers to a schema function.
    /// </summary>
    public SchemaFunctionInfo? ResolvedSchemaFunction { get; init; }

    /// <summary>
    /// Gets an optional description or definition text.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// Gets the end position of the identifier (exclusive).
    /// </summary>
    public int End => Start + Length;
}
