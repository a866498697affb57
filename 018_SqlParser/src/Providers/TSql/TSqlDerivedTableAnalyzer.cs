/*
 * Works out which columns a subquery, CTE body or anchor query exposes and, when its SELECT list
 * uses a wildcard, which tables it reads from. AnalyzeDerivedTable finds the query specification
 * and collects one name per select-list element, preferring an alias over the expression's column
 * name. It also records whether any element is "*" or ends in ".*". Only in that wildcard case
 * does it walk the FROM table sources down to single table items, splitting dotted names into
 * database, schema and table. Empty lists are reported as null.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;
using System.Collections.Generic;

namespace SqlParser.Providers.TSql;

/// <summary>
/// Analyzes derived tables (subqueries in FROM clause) to extract:
/// - Exposed column names (aliased columns)
/// - Source tables (tables referenced within the subquery)
/// </summary>
internal static class TSqlDerivedTableAnalyzer
{
    /// <summary>
    /// Analyzes a derived table context to extract exposed columns and source tables.
    /// </summary>
    /// <param name="derivedTableContext">The parse tree context for the derived table</param>
    /// <returns>Analysis result containing exposed columns and source tables</returns>
    public static Core.DerivedTableAnalysisResult AnalyzeDerivedTable(ParserRuleContext derivedTableContext)
    {
        var exposedColumns = new List<string>();
        var sourceTables = new List<TableReference>();
        var hasSelectStar = false;

        // Step 1: Find the query_specification within the derived table
        var querySpec = TSqlParseTreeUtilities.FindQuerySpecification(derivedTableContext);
        // With no query specification there is nothing to read, and
        // Core.DerivedTableAnalysisResult.Empty is returned.
        if (querySpec == null)
        {
            return Core.DerivedTableAnalysisResult.Empty;
        }

        // Step 2: Extract exposed columns from SELECT list
        var selectList = TSqlParseTreeUtilities.FindSelectList(querySpec);
        if (selectList != null)
        {
            // Wildcard elements set the flag but add no name; for "SELECT u.*, Id AS UserId FROM
            // dbo.Users u" the list ends as ["UserId"] and the flag is true.
            hasSelectStar = ExtractColumnNamesFromSelectList(selectList, exposedColumns);
        }

        // Step 3: Extract source tables from FROM clause — only when the SELECT
        // list contains a wildcard, since the exposed columns then come from the
        // source tables.
        if (hasSelectStar)
        {
            // In the example above, sourceTables gains one entry: table Users, schema dbo, with
            // the alias read from its table alias context.
            ExtractSourceTablesFromQuerySpec(querySpec, sourceTables);
        }

        // Null rather than empty lists let callers such as the CTE extractor fall back with "??".
        return new Core.DerivedTableAnalysisResult
        {
            ExposedColumns = exposedColumns.Count > 0 ? exposedColumns : null,
            SourceTables = sourceTables.Count > 0 ? sourceTables : null,
            HasSelectStar = hasSelectStar
        };
    }

    /// <summary>
    /// Backwards-compatible helper that returns just the exposed columns.
    /// Prefer <see cref="AnalyzeDerivedTable"/> for new code.
    /// </summary>
    public static List<string>? ExtractColumnsFromDerivedTable(ParserRuleContext derivedTableContext)
    {
        // SourceTables and HasSelectStar are dropped, so a subquery that is only "SELECT *" gives
        // null here.
        var result = AnalyzeDerivedTable(derivedTableContext);
        return result.ExposedColumns;
    }

    /// <summary>
    /// Extracts column names from a SELECT list element.
    /// Handles aliased columns: SELECT Id AS UserId -> "UserId"
    /// Handles expressions: SELECT COUNT(*) AS Total -> "Total"
    /// Returns true if the SELECT list contains a SELECT * wildcard.
    /// </summary>
    private static bool ExtractColumnNamesFromSelectList(ParserRuleContext selectList, List<string> columns)
    {
        var hasStar = false;
        for (var i = 0; i < selectList.ChildCount; i++)
        {
            // Only direct Select_list_elemContext children are read, so commas between elements
            // are skipped.
            if (selectList.GetChild(i) is ParserRuleContext childCtx &&
                childCtx.GetType().Name == "Select_list_elemContext")
            {
                var columnName = ExtractColumnNameFromSelectListElem(childCtx);
                // "*" and any name ending in ".*", such as "u.*", mark a wildcard; other non-empty
                // names are kept in select-list order, duplicates included.
                if (columnName == "*" || (columnName != null && columnName.EndsWith(".*")))
                {
                    hasStar = true;
                }
                else if (!string.IsNullOrEmpty(columnName))
                {
                    columns.Add(columnName);
                }
            }
        }
        return hasStar;
    }

    /// <summary>
    /// Extracts FROM-clause source tables from a SQL Server query specification.
    /// </summary>
    private static void ExtractSourceTablesFromQuerySpec(ParserRuleContext querySpec, List<TableReference> sourceTables)
    {
        for (var i = 0; i < querySpec.ChildCount; i++)
        {
            if (querySpec.GetChild(i) is not ParserRuleContext childCtx)
            {
                continue;
            }

            var ctxName = childCtx.GetType().Name;
            // Only direct children of the query specification are checked, and both generated
            // names for the table-source list are accepted.
            if (ctxName == "Table_sourcesContext" || ctxName == "From_table_sourcesContext")
            {
                ExtractTablesFromTableSources(childCtx, sourceTables);
            }
        }
    }

    /// <summary>
    /// Recursively traverses table source contexts to extract table references.
    /// Follows: Table_sourcesContext -> Table_sourceContext -> Table_source_itemContext
    ///          -> Full_table_nameContext -> text + Table_aliasContext -> text
    /// </summary>
    private static void ExtractTablesFromTableSources(ParserRuleContext tableSources, List<TableReference> sourceTables)
    {
        for (var i = 0; i < tableSources.ChildCount; i++)
        {
            if (tableSources.GetChild(i) is not ParserRuleContext childCtx)
            {
                continue;
            }

            // Table_sourceContext and Table_source_item_joinedContext are treated as wrappers and
            // recursed into; any other child type is ignored.
            var ctxName = childCtx.GetType().Name;

            if (ctxName == "Table_source_itemContext")
            {
                // A single table source item — extract name and optional alias
                var tableRef = ExtractTableFromTableSourceItem(childCtx);
                if (tableRef != null)
                {
                    sourceTables.Add(tableRef);
                }
            }
            else if (ctxName == "Table_sourceContext" || ctxName == "Table_source_item_joinedContext")
            {
                // Recurse deeper into wrappers
                ExtractTablesFromTableSources(childCtx, sourceTables);
            }
        }
    }

    /// <summary>
    /// Extracts a TableReference from a Table_source_itemContext.
    /// Handles: table_name [AS alias], schema.table_name [alias]
    /// Skips derived tables (subqueries within subqueries) since those can't be statically resolved.
    /// </summary>
    private static TableReference? ExtractTableFromTableSourceItem(ParserRuleContext context)
    {
        string? tableName = null;
        string? schema = null;
        string? database = null;
        string? alias = null;

        for (var i = 0; i < context.ChildCount; i++)
        {
            if (context.GetChild(i) is not ParserRuleContext childCtx)
            {
                continue;
            }

            var ctxName = childCtx.GetType().Name;

            // Skip derived tables — nested subqueries can't be statically resolved
            if (ctxName == "Derived_tableContext")
            {
                // A derived table among the item's direct children discards the whole item, even
                // if a name was already read.
                return null;
            }

            // Any child whose type name contains "table_name" is read as a name, and a later match
            // overwrites an earlier one.
            if (ctxName == "Full_table_nameContext" || ctxName.Contains("table_name", System.StringComparison.OrdinalIgnoreCase))
            {
                // Parse potentially schema-qualified name: database.schema.table or schema.table or table
                var nameText = childCtx.GetText();
                var parts = TSqlParseTreeUtilities.ParseFullTableName(nameText);

                // Example: "Sales.dbo.Orders" gives database Sales, schema dbo and table Orders;
                // "dbo.Orders" gives schema dbo only; "Orders" leaves both null.
                if (parts.Length >= 3)
                {
                    // database.schema.table
                    database = parts[0];
                    schema = parts[1];
                    tableName = parts[2];
                }
                else if (parts.Length == 2)
                {
                    // schema.table
                    schema = parts[0];
                    tableName = parts[1];
                }
                else if (parts.Length == 1)
                {
                    tableName = parts[0];
                }
            }
            else if (ctxName.Contains("table_alias", System.StringComparison.OrdinalIgnoreCase) ||
                     ctxName == "As_table_aliasContext")
            {
                alias = TSqlParseTreeUtilities.ExtractAliasText(childCtx);
            }
        }

        // An item with no name-bearing child produces no entry.
        if (string.IsNullOrEmpty(tableName))
        {
            return null;
        }

        // SourceType is always Table here, since derived tables were rejected above.
        return new TableReference
        {
            Name = tableName,
            Schema = schema,
            Database = database,
            Alias = alias,
            SourceType = TableSourceType.Table
        };
    }

    /// <summary>
    /// Extracts the exposed column name from a Select_list_elemContext.
    /// 
    /// SQL Server syntax variations:
    /// 1. Simple column: "UserId" (no AS)
    /// 2. Aliased column: "UserId AS UserReference" (with AS)
    /// 3. Expression with alias: "(expression) AS (Alias)" (with AS and parentheses)
    /// 4. Qualified column: "u.UserId" (table.column)
    /// 
    /// Parse tree structure:
    /// - Expression_elemContext: contains expression (e.g., "UserId") and optional As_column_aliasContext
    /// - As_column_aliasContext: contains AS keyword + Column_aliasContext (alias name)
    /// 
    /// Strategy:
    /// 1. Look for Expression_elemContext child
    /// 2. If Expression_elemContext has As_column_aliasContext child:
    ///    - Extract alias name from Column_aliasContext (ignore AS keyword and parentheses)
    /// 3. If no alias: Extract column name from expression (handles aliasing without explicit AS)
    /// 4. For qualified columns (table.column): Strip table prefix, return just column name
    /// 
    /// Example: "UserId AS UserReference" -> "UserReference"
    /// Example: "u.Name" -> "Name"
    /// </summary>
    private static string? ExtractColumnNameFromSelectListElem(ParserRuleContext selectListElem)
    {
        var simpleText = selectListElem.GetText();
        // Wildcards are returned as raw text so the caller can flag them; "u.*" comes back
        // unchanged.
        if (simpleText == "*" || simpleText.EndsWith(".*"))
        {
            return simpleText;
        }

        // Without an Expression_elemContext child, the element's own children are searched with
        // the looser fallback rules.
        var expressionElem = FindExpressionElem(selectListElem);
        return expressionElem != null
            ? ExtractColumnNameFromExpressionElem(expressionElem)
            : ExtractColumnNameFromContext(selectListElem); // Fallback
    }

    /// <summary>
    /// Finds the Expression_elemContext child within a Select_list_elemContext.
    /// </summary>
    private static ParserRuleContext? FindExpressionElem(ParserRuleContext selectListElem)
    {
        for (var i = 0; i < selectListElem.ChildCount; i++)
        {
            if (selectListElem.GetChild(i) is ParserRuleContext childCtx &&
                childCtx.GetType().Name == "Expression_elemContext")
            {
                return childCtx;
            }
        }
        return null;
    }

    /// <summary>
    /// Extracts column name from an Expression_elemContext (column with optional alias).
    /// Handles: "UserId AS UserReference" -> "UserReference", "u.Name" -> "Name"
    /// </summary>
    private static string? ExtractColumnNameFromExpressionElem(ParserRuleContext expressionElem)
    {
        string? aliasName = null;
        string? columnName = null;

        for (var i = 0; i < expressionElem.ChildCount; i++)
        {
            if (expressionElem.GetChild(i) is not ParserRuleContext childCtx)
            {
                continue;
            }

            // As_column_aliasContext always sets the alias, while a bare Column_aliasContext is
            // used only when no alias was found yet; of several expression-like children, the last
            // one sets the column name.
            var ctxName = childCtx.GetType().Name;

            if (ctxName == "As_column_aliasContext")
            {
                aliasName = ExtractAliasFromAsColumnAlias(childCtx);
            }
            else if (ctxName == "Column_aliasContext" && aliasName == null)
            {
                aliasName = ExtractTextFromColumnAlias(childCtx);
            }
            else if (ctxName.Contains("ExpressionContext", System.StringComparison.OrdinalIgnoreCase) ||
                     ctxName == "Full_column_nameContext")
            {
                columnName = TSqlParseTreeUtilities.ExtractSimpleColumnName(childCtx);
            }
        }

        // Return alias if available, otherwise column name
        return aliasName ?? columnName;
    }

    /// <summary>
    /// Fallback extraction for edge cases where structure doesn't match expected patterns.
    /// </summary>
    private static string? ExtractColumnNameFromContext(ParserRuleContext context)
    {
        string? aliasName = null;
        string? columnName = null;

        for (var i = 0; i < context.ChildCount; i++)
        {
            if (context.GetChild(i) is not ParserRuleContext childCtx)
            {
                continue;
            }

            // Unlike the Expression_elem path, the first expression-like child fixes the column
            // name, and a later alias child of either kind overwrites an earlier alias.
            var ctxName = childCtx.GetType().Name;

            if (ctxName == "As_column_aliasContext")
            {
                aliasName = ExtractAliasFromAsColumnAlias(childCtx);
            }
            else if (ctxName == "Column_aliasContext")
            {
                aliasName = ExtractTextFromColumnAlias(childCtx);
            }
            else if (ctxName.Contains("expression", System.StringComparison.OrdinalIgnoreCase) ||
                     ctxName.Contains("column_elem", System.StringComparison.OrdinalIgnoreCase) ||
                     ctxName == "Full_column_nameContext")
            {
                if (columnName == null)
                {
                    columnName = TSqlParseTreeUtilities.ExtractSimpleColumnName(childCtx);
                }
            }
        }

        return aliasName ?? columnName;
    }

    /// <summary>
    /// Extracts alias name from As_column_alias context (handles AS keyword and Column_aliasContext).
    /// </summary>
    private static string? ExtractAliasFromAsColumnAlias(ParserRuleContext asColumnAliasCtx)
    {
        // A Column_aliasContext child is preferred; without one, the whole As_column_alias context
        // goes through ExtractAliasText.
        for (var i = 0; i < asColumnAliasCtx.ChildCount; i++)
        {
            if (asColumnAliasCtx.GetChild(i) is ParserRuleContext childCtx &&
                childCtx.GetType().Name == "Column_aliasContext")
            {
                return ExtractTextFromColumnAlias(childCtx);
            }
        }
        return TSqlParseTreeUtilities.ExtractAliasText(asColumnAliasCtx);
    }

    /// <summary>
    /// Extracts text from Column_aliasContext (unwraps Id_Context or similar).
    /// </summary>
    private static string? ExtractTextFromColumnAlias(ParserRuleContext columnAliasCtx)
    {
        // Try to find Id_Context child
        for (var i = 0; i < columnAliasCtx.ChildCount; i++)
        {
            if (columnAliasCtx.GetChild(i) is ParserRuleContext childCtx &&
                childCtx.GetType().Name == "Id_Context")
            {
                // Trim strips any mix of brackets and quote marks from both ends, then whitespace,
                // so "[Total]" and "'Total'" both become "Total".
                return childCtx.GetText().Trim('[', ']', '"', '\'').Trim();
            }
        }

        // With no Id_Context child the whole alias text is used, and blank text yields null.
        var text = columnAliasCtx.GetText();
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim('[', ']', '"', '\'').Trim();
    }
}
