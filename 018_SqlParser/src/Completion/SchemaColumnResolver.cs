/*
 * Finds the columns visible from a set of table references by asking the schema lookup. Ordinary
 * tables and views are looked up directly. CTEs, derived tables and trigger pseudo-tables that
 * list source tables are followed back to those sources. A source that names a CTE in scope is
 * resolved through that CTE's exposed column names, or else recursively through its own sources.
 * Every lookup within one ResolveColumnsAsync call shares a cache keyed by the normalized table
 * name, so each table is queried at most once. Columns that come through a derived source are
 * re-labelled with the table the user refers to, so they show under that alias.
 */
namespace SqlParser.Completion;

/// <summary>
/// Resolves columns from tables and handles schema-specific column logic.
/// </summary>
internal sealed class SchemaColumnResolver
{
    private readonly DatabaseProvider _provider;
    private readonly ISchemaProvider _schemaProvider;
    
    public SchemaColumnResolver(DatabaseProvider provider, ISchemaProvider schemaProvider)
    {
        _provider = provider;
        _schemaProvider = schemaProvider;
    }
    
    public async Task<List<ColumnReference>> ResolveColumnsAsync(
        IReadOnlyList<TableReference> tablesToQuery,
        IReadOnlyList<TableReference> allAvailableTables,
        CancellationToken cancellationToken)
    {
        // Without a schema lookup there is nothing to resolve, so the result is an empty list
        // rather than null.
        if (_schemaProvider == null)
        {
            return new List<ColumnReference>();
        }
        
        var allColumns = new List<ColumnReference>();
        // The cache lives only for this call. If CTEs "a" and "b" both read from dbo.Orders, the
        // lookup is asked once and the second use reuses the stored list.
        var schemaCache = new Dictionary<string, IReadOnlyList<ColumnReference>>();
        
        foreach (var tableRef in tablesToQuery)
        {
            // Handle different source types
            if (tableRef.SourceType == TableSourceType.CommonTableExpression ||
                tableRef.SourceType == TableSourceType.DerivedTable ||
                tableRef.SourceType == TableSourceType.TriggerPseudoTable)
            {
                // A CTE, derived table or pseudo-table with no known sources falls through to an
                // ordinary lookup under its own name.
                if (tableRef.SourceTables != null && tableRef.SourceTables.Count > 0)
                {
                    // Resolve columns from source tables (works for CTEs, derived tables, AND trigger pseudo-tables)
                    await ResolveColumnsFromSourceTablesAsync(
                        tableRef, 
                        tableRef.SourceTables, 
                        allAvailableTables, 
                        allColumns, 
                        schemaCache, 
                        cancellationToken);
                    // Skips the ordinary lookup so the columns of a derived source are not also
                    // looked up under the derived source's own name.
                    continue;
                }
            }
            
            // For regular tables and views, and sources without known source tables, get columns from schema provider
            await ResolveColumnsFromRegularTableAsync(
                tableRef, 
                allColumns, 
                schemaCache, 
                cancellationToken);
        }
        
        return allColumns;
    }
    
    private async Task ResolveColumnsFromSourceTablesAsync(
        TableReference targetTable,
        IReadOnlyList<TableReference> sourceTables,
        IReadOnlyList<TableReference> allAvailableTables,
        List<ColumnReference> allColumns,
        Dictionary<string, IReadOnlyList<ColumnReference>> cache,
        CancellationToken cancellationToken)
    {
        foreach (var sourceTable in sourceTables)
        {
            // Check if this source table is a CTE reference
            var referencedCte = allAvailableTables.FirstOrDefault(t => 
                t.SourceType == TableSourceType.CommonTableExpression && 
                string.Equals(t.Name, sourceTable.Name, StringComparison.OrdinalIgnoreCase));
            
            // A source whose name matches a CTE in scope, ignoring case, is treated as that CTE
            // even if a real table has the same name.
            if (referencedCte != null)
            {
                // Source table is a CTE - recursively resolve its columns
                await ResolveColumnsFromCteAsync(targetTable, referencedCte, allAvailableTables, allColumns, cache, cancellationToken);
            }
            else
            {
                // Regular table - query schema provider
                await ResolveColumnsFromRegularTableAsync(sourceTable, targetTable, allColumns, cache, cancellationToken);
            }
        }
    }
    
    /// <summary>
    /// Exposed column names take precedence; they carry no DataType because none is known for them.
    /// If the CTE has neither exposed columns nor sources, it adds nothing.
    /// </summary>
    private async Task ResolveColumnsFromCteAsync(
        TableReference targetTable,
        TableReference referencedCte,
        IReadOnlyList<TableReference> allAvailableTables,
        List<ColumnReference> allColumns,
        Dictionary<string, IReadOnlyList<ColumnReference>> cache,
        CancellationToken cancellationToken)
    {
        // Check if referenced CTE has explicit exposed columns
        if (referencedCte.ExposedColumns != null && referencedCte.ExposedColumns.Count > 0)
        {
            // Use exposed column names (these already reflect transformations like COUNT(*) AS cnt)
            foreach (var columnName in referencedCte.ExposedColumns)
            {
                allColumns.Add(new ColumnReference
                {
                    Name = columnName,
                    Table = targetTable
                });
            }
        }
        else if (referencedCte.SourceTables != null && referencedCte.SourceTables.Count > 0)
        {
            // Recursively resolve through multiple levels
            var resolvingCtes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { referencedCte.Name };
            // The CTE's name is placed in the set before recursing, so a CTE that reaches itself
            // through its sources stops instead of looping.
            var recursiveColumns = await ResolveColumnsRecursivelyAsync(
                referencedCte.SourceTables, 
                allAvailableTables, 
                cache, 
                cancellationToken,
                resolvingCtes);
            
            // Add recursively resolved columns
            foreach (var col in recursiveColumns)
            {
                // The recursive result keeps each column's original table, so only Name and
                // DataType are copied and the table is set to the target the user refers to.
                allColumns.Add(new ColumnReference
                {
                    Name = col.Name,
                    DataType = col.DataType,
                    Table = targetTable
                });
            }
        }
    }
    
    /// <summary>
    /// Adds the lookup's columns as returned, keeping whatever table they carry; used when a
    /// reference is itself the table being queried.
    /// </summary>
    private async Task ResolveColumnsFromRegularTableAsync(
        TableReference table,
        List<ColumnReference> allColumns,
        Dictionary<string, IReadOnlyList<ColumnReference>> cache,
        CancellationToken cancellationToken)
    {
        var cacheKey = SchemaNameNormalizer.GetNormalizedCacheKey(table, _provider);
        
        if (!cache.TryGetValue(cacheKey, out var columns))
        {
            // The result is stored even when it is null, so a missing table is not asked for again
            // within the same call.
            columns = await _schemaProvider.GetColumnsAsync(table, cancellationToken: cancellationToken);
            cache[cacheKey] = columns;
        }
        
        if (columns != null)
        {
            allColumns.AddRange(columns);
        }
    }
    
    /// <summary>
    /// Unlike the overload above, re-labels every column with targetTable, so columns of a base
    /// table appear under the derived table or alias that reads from it.
    /// </summary>
    private async Task ResolveColumnsFromRegularTableAsync(
        TableReference sourceTable,
        TableReference targetTable,
        List<ColumnReference> allColumns,
        Dictionary<string, IReadOnlyList<ColumnReference>> cache,
        CancellationToken cancellationToken)
    {
        var cacheKey = SchemaNameNormalizer.GetNormalizedCacheKey(sourceTable, _provider);
        
        if (!cache.TryGetValue(cacheKey, out var columns))
        {
            columns = await _schemaProvider.GetColumnsAsync(sourceTable, cancellationToken: cancellationToken);
            cache[cacheKey] = columns;
        }
        
        if (columns != null)
        {
            foreach (var col in columns)
            {
                allColumns.Add(new ColumnReference
                {
                    Name = col.Name,
                    DataType = col.DataType,
                    Table = targetTable
                });
            }
        }
    }
    
    private async Task<List<ColumnReference>> ResolveColumnsRecursivelyAsync(
        IReadOnlyList<TableReference> sourceTables,
        IReadOnlyList<TableReference> allAvailableTables,
        Dictionary<string, IReadOnlyList<ColumnReference>> cache,
        CancellationToken cancellationToken,
        HashSet<string>? resolvingCtes = null)
    {
        // The set holds the CTEs on the current recursion path, not every CTE visited so far.
        resolvingCtes ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var resolvedColumns = new List<ColumnReference>();
        
        foreach (var sourceTable in sourceTables)
        {
            // Check if this source table is a CTE
            var referencedCte = allAvailableTables.FirstOrDefault(t => 
                t.SourceType == TableSourceType.CommonTableExpression && 
                string.Equals(t.Name, sourceTable.Name, StringComparison.OrdinalIgnoreCase));

            if (referencedCte != null)
            {
                // For CTE "a" reading from "b" and "b" reading from "a": resolving "a" adds "a",
                // reaching "b" adds "b", and b's source "a" is found in the set and skipped.
                if (resolvingCtes.Contains(referencedCte.Name))
                {
                    // Cycle detected, skip to avoid infinite loop
                    continue;
                }

                // Check CTE's exposed columns first
                if (referencedCte.ExposedColumns != null && referencedCte.ExposedColumns.Count > 0)
                {
                    foreach (var columnName in referencedCte.ExposedColumns)
                    {
                        // These columns are tagged with the CTE itself; the caller replaces the
                        // table when it copies them.
                        resolvedColumns.Add(new ColumnReference
                        {
                            Name = columnName,
                            Table = referencedCte
                        });
                    }
                }
                // Then try to resolve CTE's source tables recursively
                else if (referencedCte.SourceTables != null && referencedCte.SourceTables.Count > 0)
                {
                    // Adding the name before recursing and removing it in finally blocks only the
                    // active chain. A CTE read by two sibling branches is therefore resolved in
                    // both, and the set is restored even if a lookup throws.
                    resolvingCtes.Add(referencedCte.Name);
                    try
                    {
                        var nestedColumns = await ResolveColumnsRecursivelyAsync(
                            referencedCte.SourceTables,
                            allAvailableTables,
                            cache,
                            cancellationToken,
                            resolvingCtes);
                        
                        resolvedColumns.AddRange(nestedColumns);
                    }
                    finally
                    {
                        resolvingCtes.Remove(referencedCte.Name);
                    }
                }
            }
            else
            {
                // Regular table - query schema provider
                var cacheKey = SchemaNameNormalizer.GetNormalizedCacheKey(sourceTable, _provider);
                
                if (!cache.TryGetValue(cacheKey, out var columns))
                {
                    // Shares the same per-call cache as the non-recursive paths, so a base table
                    // reached both directly and through a CTE is queried once.
                    columns = await _schemaProvider.GetColumnsAsync(sourceTable, cancellationToken: cancellationToken);
                    cache[cacheKey] = columns;
                }
                
                if (columns != null)
                {
                    // Add all columns from schema (don't set Table here - caller will set it)
                    resolvedColumns.AddRange(columns);
                }
            }
        }
        
        // Columns keep the table the lookup gave them; ResolveColumnsFromCteAsync assigns the
        // final table.
        return resolvedColumns;
    }
}
