/*
 * Finds the schema entry that a typed dotted qualifier refers to, and checks whether a schema
 * table is already covered by the query's own tables or by items collected so far. Matching
 * ignores case and uses the dialect's default-schema rules from SchemaNameNormalizer.
 */
namespace SqlParser.Completion;

/// <summary>
/// Finds matching tables from schema by qualifier and checks for duplicates.
/// </summary>
internal static class SchemaTableMatcher
{
    /// <summary>
    /// Finds a matching table from schema by qualifier.
    /// </summary>
    public static TabularSourceInfo? FindMatchingTable(
        IReadOnlyList<TabularSourceInfo> schemaTables,
        string qualifier,
        DatabaseProvider provider)
    {
        // The split is on '.' only, with no handling of quoted names. A qualifier with four or
        // more parts matches nothing.
        var parts = qualifier.Split('.');

        if (parts.Length == 3)
        {
            // [Database].[Schema].[Table]
            var qualifierSchema = parts[1];
            // The first part is not compared, so "Sales.dbo.Orders" matches dbo.Orders in any
            // database.
            var qualifierName = parts[2];
            return schemaTables.FirstOrDefault(t => 
                string.Equals(t.Name, qualifierName, StringComparison.OrdinalIgnoreCase) &&
                SchemaNameNormalizer.AreSchemasEquivalent(t.Schema, qualifierSchema, provider));
        }
        else if (parts.Length == 2)
        {
            // [Schema].[Table] or [Database].[Table]
            var qualifierSchema = parts[0];
            // The first part is always treated as a schema, so "Sales.Orders" matches only when a
            // table Orders has schema Sales.
            var qualifierName = parts[1];
            return schemaTables.FirstOrDefault(t => 
                string.Equals(t.Name, qualifierName, StringComparison.OrdinalIgnoreCase) &&
                SchemaNameNormalizer.AreSchemasEquivalent(t.Schema, qualifierSchema, provider));
        }
        else if (parts.Length == 1)
        {
            // [Table] - could be unqualified query context; match by name only
            var tableName = parts[0];
            // Try to find a table with the same name in the default schema
            var matchedTable = schemaTables.FirstOrDefault(t => 
                string.Equals(t.Name, tableName, StringComparison.OrdinalIgnoreCase) &&
                SchemaNameNormalizer.AreSchemasEquivalent(t.Schema, null, provider));
            // The default schema is tried first: for SQL Server, "Orders" prefers dbo.Orders over
            // sales.Orders, and other dialects first require an empty schema.
            if (matchedTable != null)
            {
                // Only when no table in the default schema matches does the name-only search below
                // run, taking the first table with that name in list order.
                return matchedTable;
            }
            // Fallback: just match by name regardless of schema
            return schemaTables.FirstOrDefault(t => 
                string.Equals(t.Name, tableName, StringComparison.OrdinalIgnoreCase));
        }

        // Reached only for four or more parts, since Split always returns at least one part.
        return null;
    }
    
    /// <summary>
    /// Checks if a table from schema is already in the completion items or available tables.
    /// </summary>
    public static bool IsTableAlreadyInCompletions(
        IEnumerable<CompletionItem> items,
        TabularSourceInfo schemaTable,
        IReadOnlyList<TableReference> availableTables,
        DatabaseProvider provider)
    {
        // Tables already referenced in the query are checked first, with database, schema and name
        // rules, before looking at collected items.
        foreach (var tableRef in availableTables)
        {
            if (SchemaNameNormalizer.TableMatchesSchemaInfo(tableRef, schemaTable, provider))
            {
                return true;
            }
        }
        
        return items.Any(i =>
        {
            if (i.Kind != CompletionItemKind.Table)
            {
                return false;
            }

            // Items match only by Detail equal to the table's FullyQualifiedName, ignoring case,
            // such as "Sales.dbo.Orders". An item with a different Detail for the same table does
            // not count as a duplicate.
            if (!string.IsNullOrEmpty(i.Detail) && string.Equals(i.Detail, schemaTable.FullyQualifiedName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        });
    }
}
