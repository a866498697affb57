/*
 * Describes one FROM-clause object returned by ISchemaProvider for completion, with a kind and a
 * dotted full name built from whichever of database, schema and name are set.
 */
namespace SqlParser.Completion;

/// <summary>
/// A unified schema object returned by the schema provider for completions.
/// Covers tables, views, synonyms, and table-valued functions (TVFs) — anything
/// that appears in the FROM clause.
/// </summary>
public sealed class TabularSourceInfo
{
    /// <summary>
    /// The name of the tabular source.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// The schema containing this source.
    /// </summary>
    public string? Schema { get; init; }

    /// <summary>
    /// The database containing this source.
    /// </summary>
    public string? Database { get; init; }

    /// <summary>
    /// The type of tabular source: Table, View, TableValuedFunction, or Synonym.
    /// </summary>
    public TabularSourceType ObjectType { get; init; }

    /// <summary>
    /// Gets the fully qualified name (Database.Schema.Name or Schema.Name or Name).
    /// </summary>
    public string FullyQualifiedName
    {
        get
        {
            // Null or empty parts are dropped and the order is always database, schema, name, so
            // Database null, Schema "dbo", Name "Orders" gives "dbo.Orders". The name is rebuilt
            // on every read.
            var parts = new[] { Database, Schema, Name }
                .Where(s => !string.IsNullOrEmpty(s));
            return string.Join(".", parts);
        }
    }
}
