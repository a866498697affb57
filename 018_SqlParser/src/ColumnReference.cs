namespace SqlParser;

/// <summary>
/// Reference to a column
/// </summary>
public class ColumnReference
{
    /// <summary>
    /// The name of the Column.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// The table the column is part of.
    /// </summary>
    public TableReference? Table { get; init; }

    /// <summary>
    /// The alias of the column name.
    /// </summary>
    public string? Alias { get; init; }

    /// <summary>
    /// The data type of the Column.
    /// </summary>
    public string? DataType { get; init; }

    /// <summary>
    /// The fully-qualified name of the Column, e.g. "Schema.Column" or "Table.Column".
    /// </summary>
    public string FullyQualifiedName => Table == null
            ? Name
            : Table.ReferenceName + "." + Name;

    /// <summary>
    /// The name of the Column used in the query, e.g. "Alias" if aliased, else its "Name".
    /// </summary>
    public string ReferenceName => Alias ?? Name;
}
