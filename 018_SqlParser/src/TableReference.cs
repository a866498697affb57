/*
 * Describes one table source in a query, either a named table or a CTE or derived table with its
 * definition, exposed columns and source tables, and derives its dotted name and the name a query
 * uses to refer to it.
 */
namespace SqlParser;

/// <summary>
/// Information about a table reference.
/// </summary>
public class TableReference
{
    /// <summary>
    /// Gets the table name.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Gets the source type of this table reference.
    /// </summary>
    public TableSourceType SourceType { get; init; }

    /// <summary>
    /// Gets the schema name, if specified.
    /// </summary>
    public string? Schema { get; init; }

    /// <summary>
    /// Gets the database/catalog name, if specified.
    /// </summary>
    public string? Database { get; init; }

    /// <summary>
    /// Gets the table alias, if specified.
    /// </summary>
    public string? Alias { get; init; }

    /// <summary>
    /// Gets the SQL definition (for CTEs and derived tables).
    /// </summary>
    public string? Definition { get; init; }

    /// <summary>
    /// Gets the columns exposed by this table (for CTEs).
    /// </summary>
    public IReadOnlyList<string>? ExposedColumns { get; init; }

    /// <summary>
    /// Gets the source tables if this is a CTE or derived table.
    /// </summary>
    public IReadOnlyList<TableReference>? SourceTables { get; init; }

    /// <summary>
    /// Gets the fully qualified name of the table.
    /// </summary>
    public string FullyQualifiedName
    {
        get
        {
            // The name is rebuilt on each read, so it always reflects the current Database, Schema
            // and Name values.
            var parts = new List<string>();
            // A null or empty Database or Schema is skipped, so no empty segment appears; Database
            // "Sales", no Schema, Name "Orders" gives "Sales.Orders".
            if (!string.IsNullOrEmpty(Database)) parts.Add(Database);
            if (!string.IsNullOrEmpty(Schema)) parts.Add(Schema);
            // Name is always appended, so with no database or schema the result is just Name.
            parts.Add(Name);
            // Parts are joined with dots as they are, without quoting or escaping.
            return string.Join(".", parts);
        }
    }

    /// <summary>
    /// Gets the name to use when referencing this table (alias or name).
    /// </summary>
    public string ReferenceName => Alias ?? Name;
}
