/*
 * Builds name keys and equality checks that treat schema names the way each dialect does. For SQL
 * Server a missing or empty schema means "dbo", so "Orders" and "dbo.Orders" produce the same key
 * and compare equal; other dialects map a missing schema to the empty string. Database names act
 * as an optional filter, and name comparisons ignore case. The column resolver uses the keys for
 * its cache, and the table matcher uses the comparisons.
 */
namespace SqlParser.Completion;

/// <summary>
/// Provides centralized schema name normalization for consistent cache key generation
/// and schema comparison across the SQL completion system.
/// </summary>
public static class SchemaNameNormalizer
{
    /// <summary>
    /// The default SQL Server schema name.
    /// </summary>
    public const string SqlServerDefaultSchema = "dbo";

    /// <summary>
    /// Gets the normalized cache key for a table reference.
    /// </summary>
    /// <param name="table">The table reference.</param>
    /// <param name="provider">The database provider (used to determine default schema behavior).</param>
    /// <returns>A normalized, provider-aware cache key.</returns>
    public static string GetNormalizedCacheKey(TableReference table, DatabaseProvider provider = DatabaseProvider.TSql)
    {
        // For SQL Server, a table "Orders" with no schema or database gives "dbo.Orders". For
        // PostgreSQL the same table gives ".Orders", because the empty schema is still joined as a
        // part. The key keeps the original casing of each part.
        var normalizedSchema = NormalizeSchema(table.Schema, provider);
        return BuildFullyQualifiedName(table.Database, normalizedSchema, table.Name);
    }

    /// <summary>
    /// Gets the normalized cache key for a TabularSourceInfo.
    /// </summary>
    /// <param name="tableInfo">The tabular source info.</param>
    /// <param name="provider">The database provider (used to determine default schema behavior).</param>
    /// <returns>A normalized, provider-aware cache key.</returns>
    public static string GetNormalizedCacheKey(TabularSourceInfo tableInfo, DatabaseProvider provider = DatabaseProvider.TSql)
    {
        var normalizedSchema = NormalizeSchema(tableInfo.Schema, provider);
        return BuildFullyQualifiedName(tableInfo.Database, normalizedSchema, tableInfo.Name);
    }

    /// <summary>
    /// Normalizes a schema name based on the database provider.
    /// For SQL Server: null/empty → "dbo"
    /// For others: null → empty string (different semantics)
    /// </summary>
    /// <param name="schema">The schema name to normalize.</param>
    /// <param name="provider">The database provider.</param>
    /// <returns>The normalized schema name.</returns>
    public static string NormalizeSchema(string? schema, DatabaseProvider provider = DatabaseProvider.TSql)
    {
        // Only a null schema becomes empty for other dialects; an empty string is already empty,
        // so both give the same result.
        return provider switch
        {
            DatabaseProvider.TSql => string.IsNullOrEmpty(schema) ? SqlServerDefaultSchema : schema,
            _ => schema ?? string.Empty  // Other providers don't have implicit dbo semantics
        };
    }

    /// <summary>
    /// Compares two schema names for equivalence (case-insensitive).
    /// For SQL Server: null and "dbo" are treated as equivalent.
    /// </summary>
    /// <param name="schema1">First schema name.</param>
    /// <param name="schema2">Second schema name.</param>
    /// <param name="provider">The database provider.</param>
    /// <returns>True if the schemas are equivalent.</returns>
    public static bool AreSchemasEquivalent(string? schema1, string? schema2, DatabaseProvider provider = DatabaseProvider.TSql)
    {
        // Because both sides go through NormalizeSchema, for SQL Server null, "" and "DBO" all
        // match "dbo".
        var normalized1 = NormalizeSchema(schema1, provider);
        var normalized2 = NormalizeSchema(schema2, provider);
        return string.Equals(normalized1, normalized2, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compares two database names for a match.
    /// A null/empty filter database matches any database (no filter).
    /// Otherwise, the comparison is case-insensitive.
    /// </summary>
    /// <param name="database1">First database name (or null/empty for "no filter").</param>
    /// <param name="database2">Second database name.</param>
    /// <returns>True if the databases match or if the filter is not specified.</returns>
    public static bool AreDatabasesEquivalent(string? database1, string? database2)
    {
        // Empty/null filter matches any database
        if (string.IsNullOrEmpty(database1) || string.IsNullOrEmpty(database2))
        {
            // Either side being empty counts as a match, so a reference without a database matches
            // a schema entry from any database, and the reverse holds too.
            return true;
        }
        
        return string.Equals(database1, database2, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compares two table references for equivalence, considering schema semantics.
    /// </summary>
    /// <param name="table1">First table.</param>
    /// <param name="table2">Second table.</param>
    /// <param name="provider">The database provider.</param>
    /// <returns>True if the tables are equivalent.</returns>
    public static bool AreTablesEquivalent(TableReference table1, TableReference table2, DatabaseProvider provider = DatabaseProvider.TSql)
    {
        // Checked in order database, then schema, then name, stopping at the first mismatch; only
        // the name comparison has no defaulting.
        if (!AreDatabasesEquivalent(table1.Database, table2.Database))
            return false;
        if (!AreSchemasEquivalent(table1.Schema, table2.Schema, provider))
            return false;
        return string.Equals(table1.Name, table2.Name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks if a TableReference matches a TabularSourceInfo, considering schema semantics.
    /// </summary>
    /// <param name="tableRef">The table reference from parsing.</param>
    /// <param name="schemaTable">The table info from schema lookup.</param>
    /// <param name="provider">The database provider.</param>
    /// <returns>True if they match.</returns>
    public static bool TableMatchesSchemaInfo(TableReference tableRef, TabularSourceInfo schemaTable, DatabaseProvider provider = DatabaseProvider.TSql)
    {
        // Same rules as AreTablesEquivalent, applied between a parsed reference and a schema
        // entry.
        if (!AreDatabasesEquivalent(tableRef.Database, schemaTable.Database))
            return false;
        if (!AreSchemasEquivalent(tableRef.Schema, schemaTable.Schema, provider))
            return false;
        return string.Equals(tableRef.Name, schemaTable.Name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a fully qualified name with provider-appropriate semantics.
    /// </summary>
    private static string BuildFullyQualifiedName(string? database, string schema, string name)
    {
        // The database part is left out when empty, but the schema is always added, even when
        // empty, so keys always have at least two parts.
        var parts = new List<string>();
        
        if (!string.IsNullOrEmpty(database))
        {
            parts.Add(database);
        }
        
        parts.Add(schema);
        parts.Add(name);
        
        return string.Join(".", parts);
    }
}
