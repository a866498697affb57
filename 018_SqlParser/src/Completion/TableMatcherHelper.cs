/*
 * Decides whether a table reference answers to a qualifier typed in SQL. It compares
 * case-insensitively against the alias, the name and ReferenceName, then splits dotted qualifiers
 * into schema and table parts and compares schemas through the provider-aware normalizer.
 */
namespace SqlParser.Completion;

/// <summary>
/// Helper class for matching database and schema references in SQL parsing and completion scenarios.
/// Provides utilities for checking if a table matches a qualifier using provider-specific schema mappings.
/// </summary>
internal static class TableMatcherHelper
{
    /// <summary>
    /// Check if a table matches a qualifier (table name, alias, or schema-qualified name).
    /// </summary>
    public static bool MatchesQualifier(TableReference table, string qualifier, DatabaseProvider provider)
    {
        // Check alias first
        if (string.Equals(table.Alias, qualifier, StringComparison.OrdinalIgnoreCase))
            return true;

        // Check table name
        if (string.Equals(table.Name, qualifier, StringComparison.OrdinalIgnoreCase))
            return true;

        // Check reference name (alias or name)
        if (string.Equals(table.ReferenceName, qualifier, StringComparison.OrdinalIgnoreCase))
            return true;

        // Check schema-qualified name (Schema.Table)
        var parts = qualifier.Split('.');
        // For three parts, the database part is ignored: "db.dbo.Orders" matches table Orders in a
        // schema equivalent to dbo, whatever its database.
        if (parts.Length == 3)
        {
            // Database.Schema.Table
            var schema = parts[1];
            var tableName = parts[2];
            if (string.Equals(table.Name, tableName, StringComparison.OrdinalIgnoreCase) &&
                SchemaNameNormalizer.AreSchemasEquivalent(table.Schema, schema, provider))
            {
                return true;
            }
        }
        else if (parts.Length == 2)
        {
            // Schema.Table
            var schema = parts[0];
            // For two parts, "dbo.Orders" needs the table name Orders and a schema the normalizer
            // treats as equivalent to dbo for this provider.
            var tableName = parts[1];
            if (string.Equals(table.Name, tableName, StringComparison.OrdinalIgnoreCase) &&
                SchemaNameNormalizer.AreSchemasEquivalent(table.Schema, schema, provider))
            {
                return true;
            }
        }

        // Reached by single names that matched nothing above and by qualifiers with four or more
        // parts.
        return false;
    }
}
