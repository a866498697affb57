/*
 * Collects the tables a SQLite statement uses from an ANTLR parse tree. ExtractTableReferences
 * walks the tree recursively and recognizes rules by their context class names. It gathers common
 * table expressions into one list and plain, qualified and derived tables into the result list. It
 * then turns schema-less plain tables that share a CTE's name into CTE references. Finally it
 * rescans the statement's raw text for names after FROM and JOIN keywords and adds those the walk
 * did not produce. CTE bodies and derived tables go to SQLiteDerivedTableAnalyzer for their
 * columns and source tables. All members are static and keep no state between calls.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using SqlParser.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlParser.Providers.SQLite;

/// <summary>
/// Helper class to extract table references from SQLite ANTLR parse trees.
/// </summary>
internal static class SQLiteTableReferenceExtractor
{
    /// <summary>
    /// Extracts all table references from a SQLite statement context.
    /// </summary>
    public static IReadOnlyList<TableReference> ExtractTableReferences(object context)
    {
        // Anything other than an ANTLR rule context, including null, yields an empty list.
        if (context is not ParserRuleContext parserContext)
            return Array.Empty<TableReference>();

        // This list becomes the result. The ctes list below holds each CTE definition once for
        // name matching. A CTE definition is added to both lists, so it also appears in the
        // result.
        var tables = new List<TableReference>();
        var ctes = new List<TableReference>();

        // Order matters: the walk must fill ctes before ResolveCteReferences and the text pass can
        // match names against them.
        WalkTreeForTables(parserContext, tables, ctes);

        // Resolve CTE references
        ResolveCteReferences(tables, ctes);

        // Supplement with text-based extraction for tables that might be missed
        // (e.g., when ANTLR parsed incorrectly due to semicolons or complex syntax)
        var sqlText = GetFullText(parserContext);
        // GetFullText returns empty when the context lacks a start or stop token or an input
        // stream; only the tree results are returned then.
        if (!string.IsNullOrEmpty(sqlText))
        {
            SupplementWithTextExtraction(sqlText, tables, ctes);
        }

        // Entries are in discovery order: tree-walk results first, with CTE rewrites in place,
        // then text-pass additions.
        return tables;
    }

    /// <summary>
    /// Supplements ANTLR extraction with text-based extraction for missing tables.
    /// </summary>
    private static void SupplementWithTextExtraction(string sql, List<TableReference> tables, List<TableReference> ctes)
    {
        // The text pass knows nothing of CTEs or subqueries, so each of its hits is checked
        // against what the tree walk already produced before it is kept.
        var textTables = ExtractTablesFromText(sql);
        foreach (var textTable in textTables)
        {
            // Check if we already have this table by name and alias
            var exists = tables.Any(t =>
                (string.Equals(t.Name, textTable.Name, StringComparison.OrdinalIgnoreCase) &&
                 string.Equals(t.Schema, textTable.Schema, StringComparison.OrdinalIgnoreCase) &&
                 string.Equals(t.Alias, textTable.Alias, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(textTable.Alias) &&
                 string.Equals(t.Alias, textTable.Alias, StringComparison.OrdinalIgnoreCase)) ||
                (string.Equals(t.Name, textTable.Name, StringComparison.OrdinalIgnoreCase) &&
                 string.IsNullOrEmpty(textTable.Alias)));

            if (!exists)
            {
                // Check if this is actually a CTE reference
                var matchingCte = ctes.FirstOrDefault(c =>
                    string.Equals(c.Name, textTable.Name, StringComparison.OrdinalIgnoreCase) &&
                    string.IsNullOrEmpty(textTable.Schema));

                // A schema-less hit named like a CTE becomes a CTE reference carrying the CTE's
                // columns and source tables, with the alias found in the text.
                if (matchingCte != null)
                {
                    tables.Add(new TableReference
                    {
                        Name = matchingCte.Name,
                        Alias = textTable.Alias,
                        SourceType = TableSourceType.CommonTableExpression,
                        ExposedColumns = matchingCte.ExposedColumns,
                        SourceTables = matchingCte.SourceTables
                    });
                }
                else
                {
                    // Otherwise the text hit is kept as a plain table with whatever schema and
                    // alias the text gave.
                    tables.Add(textTable);
                }
            }
        }
    }

    /// <summary>
    /// Walks the parse tree to find table references and CTEs.
    /// </summary>
    private static void WalkTreeForTables(
        ParserRuleContext context,
        List<TableReference> tables,
        List<TableReference> ctes)
    {
        // Rules are recognized by the runtime class name of the context, so every comparison below
        // depends on these exact generated names.
        var contextName = context.GetType().Name;

        // Check for CTE definition
        if (contextName == "Common_table_expressionContext")
        {
            // CTE names are deduplicated by exact, case-sensitive comparison. The method returns
            // without recursing, so the CTE body is summarized by ExtractCte instead of being
            // walked for separate entries.
            var cte = ExtractCte(context);
            if (cte != null && !ctes.Any(c => c.Name == cte.Name))
            {
                ctes.Add(cte);
                tables.Add(cte);
            }
            return;
        }

        // Check for table_or_subquery (main table or derived table)
        if (contextName == "Table_or_subqueryContext")
        {
            // The duplicate check is exact and case-sensitive on name, schema and alias. Returning
            // here means the contents of a subquery in FROM are not walked as separate entries.
            var table = ExtractTableOrSubquery(context);
            if (table != null && !tables.Any(t => t.Name == table.Name && t.Schema == table.Schema && t.Alias == table.Alias))
            {
                tables.Add(table);
            }
            return;
        }
        // Also handle qualified_table_name directly (common in CREATE VIEW and other statements)
        else if (contextName == "Qualified_table_nameContext")
        {
            // Here duplicates are judged on name and schema only, and unlike the two branches
            // above this one falls through to recurse into the children.
            var table = ExtractQualifiedTableName(context);
            if (table != null && !tables.Any(t => t.Name == table.Name && t.Schema == table.Schema))
            {
                tables.Add(table);
            }
        }

        // Recurse into children
        for (int i = 0; i < context.ChildCount; i++)
        {
            // Only rule contexts are visited; terminal tokens are never inspected by the walk
            // itself.
            if (context.GetChild(i) is ParserRuleContext childContext)
            {
                WalkTreeForTables(childContext, tables, ctes);
            }
        }
    }

    /// <summary>
    /// Extracts CTE information from a common_table_expression context.
    /// </summary>
    private static TableReference? ExtractCte(ParserRuleContext context)
    {
        // The name and explicit columns come from the cte_table_name child or a direct table_name
        // child; the body comes from a select-like child.
        string? cteName = null;
        var explicitColumns = new List<string>();
        ParserRuleContext? selectContext = null;

        // The common_table_expression context contains the CTE name (with an optional column list) and the SELECT
        for (int i = 0; i < context.ChildCount; i++)
        {
            if (context.GetChild(i) is ParserRuleContext child)
            {
                var childName = child.GetType().Name;
                
                if (childName == "Cte_table_nameContext")
                {
                    // A cte_table_name child supplies both the name and any column list written
                    // after it.
                    ExtractCteTableNameParts(child, out cteName, explicitColumns);
                }
                else if (childName == "Table_nameContext" && cteName == null)
                {
                    // A direct table_name child is taken only while no name has been found.
                    cteName = GetCleanIdentifier(child.GetText());
                }
                else if (childName == "Select_stmtContext" || childName == "Select_coreContext" ||
                         childName == "Factored_select_stmtContext" || 
                         childName == "Simple_select_stmtContext" || childName == "Compound_select_stmtContext")
                {
                    // If several select-like children exist, the last one wins.
                    selectContext = child;
                }
            }
        }

        // If we didn't find a select context directly, search for it recursively
        if (selectContext == null)
        {
            // When the SELECT sits deeper, this takes the first one in depth-first order that is
            // not inside a nested CTE or table_or_subquery.
            selectContext = FindSelectStatementRecursively(context);
        }

        // A CTE whose name cannot be recovered is dropped and never reaches either list.
        if (string.IsNullOrEmpty(cteName))
            return null;

        // If an explicit column list was given, use it
        List<string>? exposedColumns = null;
        IReadOnlyList<TableReference>? sourceTables = null;
        
        // An explicit column list, as in WITH t(a, b) AS (...), takes precedence over the SELECT,
        // and SourceTables then stays null.
        if (explicitColumns.Count > 0)
        {
            exposedColumns = explicitColumns;
        }
        else if (selectContext != null)
        {
            // Analyze the inner SELECT for derived table patterns (SELECT 1 AS x, SELECT * FROM table)
            // For recursive CTEs (SELECT ... UNION ALL SELECT ...), only the anchor query determines
            // CTE columns - recursive member columns can't be used in derived tables per SQLite spec.
            var anchorQuery = FindAnchorQueryForRecursiveCte(selectContext);
            // Any body containing UNION ALL is handled this way, whether or not it refers to the
            // CTE. Example: for SELECT 1 AS n UNION ALL SELECT n+1 FROM x, only the first
            // select_core, SELECT 1 AS n, is analyzed, giving the column n.
            DerivedTableAnalysisResult derivedResult;
            
            if (anchorQuery != null)
            {
                // Recursive CTE: use anchor query for column determination
                derivedResult = SQLiteDerivedTableAnalyzer.AnalyzeDerivedTable(anchorQuery);
            }
            else
            {
                // Regular CTE: use full SELECT statement
                derivedResult = SQLiteDerivedTableAnalyzer.AnalyzeDerivedTable(selectContext);
            }
            
            exposedColumns = derivedResult.ExposedColumns;
            sourceTables = derivedResult.SourceTables;
        }

        // With neither a column list nor a SELECT found, ExposedColumns and SourceTables are both
        // null.
        return new TableReference
        {
            Name = cteName,
            SourceType = TableSourceType.CommonTableExpression,
            ExposedColumns = exposedColumns,
            SourceTables = sourceTables
        };
    }

    /// <summary>
    /// Extracts the CTE name and its explicit column names from a cte_table_name context.
    /// </summary>
    private static void ExtractCteTableNameParts(
        ParserRuleContext cteTableNameContext,
        out string? cteName,
        List<string> explicitColumns)
    {
        // cteName is cleared first so it is always assigned. Only the first table_name child sets
        // it, and every column_name child with non-empty cleaned text is appended to the caller's
        // list in order.
        cteName = null;
        
        for (int i = 0; i < cteTableNameContext.ChildCount; i++)
        {
            if (cteTableNameContext.GetChild(i) is ParserRuleContext child)
            {
                var childName = child.GetType().Name;
                
                if (childName == "Table_nameContext" && cteName == null)
                {
                    cteName = GetCleanIdentifier(child.GetText());
                }
                else if (childName == "Column_nameContext")
                {
                    var columnName = GetCleanIdentifier(child.GetText());
                    if (!string.IsNullOrEmpty(columnName))
                    {
                        explicitColumns.Add(columnName);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Recursively searches for a SELECT statement in the parse tree.
    /// </summary>
    private static ParserRuleContext? FindSelectStatementRecursively(ParserRuleContext context)
    {
        // Depth-first and left to right, it returns the first select-like node it meets.
        for (int i = 0; i < context.ChildCount; i++)
        {
            if (context.GetChild(i) is ParserRuleContext child)
            {
                var childName = child.GetType().Name;
                
                if (childName == "Select_stmtContext" || childName == "Select_coreContext" ||
                    childName == "Factored_select_stmtContext" || childName == "Simple_select_stmtContext" ||
                    childName == "Compound_select_stmtContext")
                {
                    return child;
                }
                
                // Don't recurse into nested CTEs
                if (childName == "Common_table_expressionContext" || childName == "Table_or_subqueryContext")
                    continue;
                
                // Subtrees of nested CTEs and table_or_subquery nodes are skipped by the check
                // above, so a SELECT inside them is never returned.
                var result = FindSelectStatementRecursively(child);
                if (result != null)
                    return result;
            }
        }
        return null;
    }

    /// <summary>
    /// Finds the anchor query for a recursive CTE (the first SELECT_CORE in compound_select).
    /// Returns null if this is not a recursive CTE pattern.
    /// </summary>
    /// <remarks>
    /// For recursive CTEs: WITH RECURSIVE x AS (SELECT 1 AS col UNION ALL SELECT col+1 FROM x)
    /// The anchor query is: SELECT 1 AS col, and we should only use it for column names.
    /// The recursive member (col+1 FROM x) references the CTE being defined, so its columns
    /// cannot be used.
    /// SQLite restrictions: recursive CTEs must have at least one non-recursive SELECT as the
    /// first part of the UNION ALL. The rest (if any) contain recursive references to the CTE.
    /// </remarks>
    private static ParserRuleContext? FindAnchorQueryForRecursiveCte(ParserRuleContext selectStatement)
    {
        // Check if this contains UNION ALL
        // If not, this is not a recursive CTE pattern
        if (!ContainsUnionAll(selectStatement))
            return null;
        
        // Find the first SELECT_CORE in the compound_select
        return FindFirstSelectCore(selectStatement);
    }

    /// <summary>
    /// Checks if a parse tree context contains a UNION ALL set operator.
    /// </summary>
    private static bool ContainsUnionAll(ParserRuleContext context)
    {
        // The two flags are local to each call, so UNION and ALL must be sibling tokens of the
        // same node, with ALL after UNION. Example: children "UNION", "ALL" give true; "ALL",
        // "UNION" give false. Any child subtree containing the pair returns true at once.
        bool foundUnion = false;
        bool foundAll = false;
        
        for (int i = 0; i < context.ChildCount; i++)
        {
            var child = context.GetChild(i);
            if (child is ITerminalNode terminalNode)
            {
                var text = terminalNode.GetText();
                if (text.Equals("UNION", StringComparison.OrdinalIgnoreCase))
                {
                    foundUnion = true;
                }
                else if (text.Equals("ALL", StringComparison.OrdinalIgnoreCase) && foundUnion)
                {
                    foundAll = true;
                }
            }
            else if (child is ParserRuleContext childContext)
            {
                if (ContainsUnionAll(childContext))
                    return true;
            }
        }
        
        return foundUnion && foundAll;
    }

    /// <summary>
    /// Finds the first SELECT_CORE context (anchor query) in a parse tree.
    /// </summary>
    private static ParserRuleContext? FindFirstSelectCore(ParserRuleContext context)
    {
        // The search is pre-order and depth-first, so the result is the left-most select_core in
        // source order, which is the first member of the compound.
        if (context.GetType().Name == "Select_coreContext")
        {
            return context;
        }

        for (int i = 0; i < context.ChildCount; i++)
        {
            if (context.GetChild(i) is ParserRuleContext childContext)
            {
                var result = FindFirstSelectCore(childContext);
                if (result != null)
                    return result;
            }
        }

        return null;
    }

    /// <summary>
    /// Extracts table/subquery information from a table_or_subquery context.
    /// </summary>
    private static TableReference? ExtractTableOrSubquery(ParserRuleContext context)
    {
        // Children are read left to right, and each kind of child fills the slot it matches.
        string? tableName = null;
        string? schemaName = null;
        string? alias = null;
        ParserRuleContext? derivedTableSelectContext = null;
        bool hasAsKeyword = false;

        // Look at ALL children in order, including terminal nodes like AS
        for (int i = 0; i < context.ChildCount; i++)
        {
            // Both rule contexts and terminal tokens are inspected, because the alias after AS may
            // arrive as either.
            var child = context.GetChild(i);
            var childName = child.GetType().Name;
            var childText = child.GetText();

            if (childName == "Table_nameContext")
            {
                // A second table_name child is read as the alias when no alias is set yet.
                if (tableName == null)
                {
                    tableName = GetCleanIdentifier(childText);
                }
                else if (alias == null)
                {
                    // This is the alias (table_name_or_keyword alias pattern)
                    alias = GetCleanIdentifier(childText);
                }
            }
            else if (childName == "Schema_nameContext")
            {
                schemaName = GetCleanIdentifier(childText);
            }
            else if (childName == "Table_aliasContext")
            {
                // A table_alias child always overwrites any alias found earlier.
                alias = GetCleanIdentifier(childText);
            }
            else if (childName == "Select_stmtContext" || childName == "Select_coreContext")
            {
                // Only select_stmt or select_core children mark a derived table, and the last one
                // wins.
                derivedTableSelectContext = child as ParserRuleContext;
            }
            else if (child is ITerminalNode terminal)
            {
                // Check for AS keyword in terminal
                var text = terminal.GetText();
                // AS sets a flag. The next non-blank terminal that is not a parenthesis becomes
                // the alias, if none is set.
                if (text.Equals("AS", StringComparison.OrdinalIgnoreCase))
                {
                    hasAsKeyword = true;
                }
                else if (hasAsKeyword && alias == null && !string.IsNullOrWhiteSpace(text) && text != "(" && text != ")")
                {
                    // This is the alias after AS keyword (alias is parsed as terminal)
                    alias = GetCleanIdentifier(text);
                }
            }
        }

        // Handle qualified names like "main.users" where both schema and table are combined in one term
        if (tableName != null && tableName.Contains('.') && schemaName == null)
        {
            // Example: the table name main.users with no schema child splits into schema main and
            // table users. A name with two dots, such as a.b.c, is left whole.
            var parts = tableName.Split('.');
            if (parts.Length == 2)
            {
                schemaName = GetCleanIdentifier(parts[0]);
                tableName = GetCleanIdentifier(parts[1]);
            }
        }

        // Check if this is a derived table (subquery)
        if (derivedTableSelectContext != null)
        {
            // Analyze the SELECT in this derived table
            if (!string.IsNullOrEmpty(alias))
            {
                // A derived table is known by its alias, so Name and Alias are the same value.
                var derivedResult = SQLiteDerivedTableAnalyzer.AnalyzeDerivedTable(derivedTableSelectContext);
                return new TableReference
                {
                    Name = alias,
                    Alias = alias,
                    SourceType = TableSourceType.DerivedTable,
                    ExposedColumns = derivedResult.ExposedColumns,
                    SourceTables = derivedResult.SourceTables
                };
            }
            // A subquery without an alias yields null and is not recorded, even if a table name
            // was also seen.
            return null; // Derived tables must have alias
        }

        // Neither a derived table nor a name means nothing to record.
        if (string.IsNullOrEmpty(tableName))
            return null;

        // Name, schema and alias are already unquoted by GetCleanIdentifier.
        return new TableReference
        {
            Name = tableName,
            Schema = schemaName,
            Alias = alias,
            SourceType = TableSourceType.Table
        };
    }

    /// <summary>
    /// Extracts table information from a qualified_table_name context.
    /// This is used for CREATE VIEW, CREATE INDEX, etc. statements.
    /// </summary>
    private static TableReference? ExtractQualifiedTableName(ParserRuleContext context)
    {
        // If several table_name or schema_name children exist, the last of each wins.
        string? tableName = null;
        string? schemaName = null;

        for (int i = 0; i < context.ChildCount; i++)
        {
            var child = context.GetChild(i);
            var childName = child.GetType().Name;
            var childText = child.GetText();

            if (childName == "Table_nameContext")
            {
                tableName = GetCleanIdentifier(childText);
            }
            else if (childName == "Schema_nameContext")
            {
                schemaName = GetCleanIdentifier(childText);
            }
        }

        // Handle qualified names like "main.users" where both schema and table are combined in one term
        if (tableName != null && tableName.Contains('.') && schemaName == null)
        {
            var parts = tableName.Split('.');
            if (parts.Length == 2)
            {
                schemaName = GetCleanIdentifier(parts[0]);
                tableName = GetCleanIdentifier(parts[1]);
            }
        }

        if (string.IsNullOrEmpty(tableName))
            return null;

        // No alias is read from this rule, so Alias stays null.
        return new TableReference
        {
            Name = tableName,
            Schema = schemaName,
            SourceType = TableSourceType.Table
        };
    }

    /// <summary>
    /// Resolves CTE references in the tables list.
    /// </summary>
    private static void ResolveCteReferences(List<TableReference> tables, List<TableReference> ctes)
    {
        // Only schema-less Table entries are rewritten, and names match case-insensitively.
        // Example: tables [orders, recent alias r] with a CTE recent turns the second entry into a
        // CTE reference named recent with alias r and the CTE's columns.
        for (int i = 0; i < tables.Count; i++)
        {
            var table = tables[i];
            if (table.SourceType == TableSourceType.Table)
            {
                // Check if this table name matches a CTE
                var matchingCte = ctes.FirstOrDefault(c =>
                    string.Equals(c.Name, table.Name, StringComparison.OrdinalIgnoreCase) &&
                    string.IsNullOrEmpty(table.Schema));

                if (matchingCte != null)
                {
                    // Replace with CTE reference
                    tables[i] = new TableReference
                    {
                        Name = matchingCte.Name,
                        Alias = table.Alias,
                        SourceType = TableSourceType.CommonTableExpression,
                        ExposedColumns = matchingCte.ExposedColumns,
                        SourceTables = matchingCte.SourceTables
                    };
                }
            }
        }
    }

    /// <summary>
    /// Extracts table references from SQL text as a fallback when semicolons cause premature parsing.
    /// This is a simple text-based extraction for SELECT statements with semicolons.
    /// </summary>
    private static IReadOnlyList<TableReference> ExtractTablesFromText(string sql)
    {
        // Keywords are searched in an upper-cased copy, while names are cut from the original so
        // their case survives. .NET upper-casing maps char for char, so indices in both strings
        // line up.
        var tables = new List<TableReference>();
        var upperSql = sql.ToUpperInvariant();

        // Find FROM keyword and extract following identifier
        ExtractTablesAfterKeyword(sql, upperSql, "FROM", tables);
        
        // Find JOIN keywords (INNER JOIN, LEFT JOIN, etc.)
        ExtractTablesAfterKeyword(sql, upperSql, "JOIN", tables);
        // Where a compound form matches, its text after JOIN is the same as for the bare JOIN
        // search. The duplicate check in ExtractTablesAfterKeyword then keeps it from being added
        // twice, since all searches share one list.
        ExtractTablesAfterKeyword(sql, upperSql, "INNER JOIN", tables);
        ExtractTablesAfterKeyword(sql, upperSql, "LEFT JOIN", tables);
        ExtractTablesAfterKeyword(sql, upperSql, "LEFT OUTER JOIN", tables);
        ExtractTablesAfterKeyword(sql, upperSql, "RIGHT JOIN", tables);
        ExtractTablesAfterKeyword(sql, upperSql, "RIGHT OUTER JOIN", tables);
        ExtractTablesAfterKeyword(sql, upperSql, "CROSS JOIN", tables);
        ExtractTablesAfterKeyword(sql, upperSql, "NATURAL JOIN", tables);

        return tables;
    }

    /// <summary>
    /// Every occurrence of keyword is checked for letters or digits on both sides. Example: in
    /// "SELECT * FROM users u JOIN orders o ON x" the FROM search parses "users u JOIN ..." into
    /// users with alias u, while a name such as FROMAGE fails the after-boundary check.
    /// </summary>
    private static void ExtractTablesAfterKeyword(string sql, string upperSql, string keyword, List<TableReference> tables)
    {
        var searchStart = 0;
        while (searchStart < upperSql.Length)
        {
            var keywordIndex = upperSql.IndexOf(keyword, searchStart, StringComparison.Ordinal);
            if (keywordIndex < 0)
                break;

            // Check for word boundary before keyword
            if (keywordIndex > 0 && char.IsLetterOrDigit(upperSql[keywordIndex - 1]))
            {
                // Not a word start, so the search resumes past this occurrence.
                searchStart = keywordIndex + keyword.Length;
                continue;
            }

            // Move past keyword
            var afterKeyword = keywordIndex + keyword.Length;
            
            // Check for word boundary after keyword
            if (afterKeyword < upperSql.Length && char.IsLetterOrDigit(upperSql[afterKeyword]))
            {
                // The keyword runs into a longer word, so this occurrence is skipped.
                searchStart = afterKeyword;
                continue;
            }

            // Extract the table reference text after the keyword
            var textAfterKeyword = sql.Substring(afterKeyword).TrimStart();
            // The slice runs to the end of the text, but ParseTableReference only looks at its
            // first words.
            var tableRef = ParseTableReference(textAfterKeyword);
            
            // Duplicates are judged case-insensitively on name and alias; schema is not compared.
            if (tableRef != null && !tables.Any(t => 
                string.Equals(t.Name, tableRef.Name, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(t.Alias, tableRef.Alias, StringComparison.OrdinalIgnoreCase)))
            {
                tables.Add(tableRef);
            }

            // Continue at end of keyword to find the next table reference after JOIN
            searchStart = afterKeyword;
        }
    }

    /// <summary>
    /// Parses a table reference from text like "table_name alias" or "table_name AS alias".
    /// </summary>
    private static TableReference? ParseTableReference(string text)
    {
        // Whitespace, an opening parenthesis or a leading keyword other than INDEXED yields null,
        // so subqueries and keyword runs are not recorded.
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // Skip if we're at a subquery (starts with parenthesis)
        if (text.TrimStart().StartsWith('('))
            return null;

        // Split by whitespace
        var parts = text.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return null;

        // The first word is taken as the table name.
        var tableName = parts[0];
        
        // Skip if we hit a SQL keyword like "ON", "WHERE", "INNER", "LEFT", "JOIN", etc.
        if (SQLiteReservedKeywords.IsReservedStatic(tableName) && tableName.ToUpperInvariant() != "INDEXED")
            return null;

        string? schemaName = null;
        // Trailing punctuation is trimmed before unquoting, so "users"; or users, yields users.
        var rawName = tableName.TrimEnd(')', '(', ',', ';');
        
        // Handle quoted identifiers that might include brackets or other characters
        var cleanName = GetCleanIdentifier(rawName);
        
        if (string.IsNullOrEmpty(cleanName))
            return null;
        
        // Handle qualified names like "main.users"
        if (rawName.Contains('.'))
        {
            // Example: main.users yields schema main and name users; a name with two dots stays
            // whole. Each part is unquoted on its own, so "main"."users" gives the same.
            var nameParts = rawName.Split('.');
            if (nameParts.Length == 2)
            {
                schemaName = GetCleanIdentifier(nameParts[0]);
                cleanName = GetCleanIdentifier(nameParts[1]);
            }
        }

        string? alias = null;

        // Check for alias: "AS alias", "alias" (but not keywords like ON, WHERE, etc.); a comma
        // right after the name ends this table, so in "a, b" the b is the next table.
        if (parts.Length >= 2 && !tableName.EndsWith(','))
        {
            // With "AS", the third word is the alias. Otherwise the second word is the alias
            // unless it is reserved or one of the listed words. Example: "orders o ON" gives o;
            // "orders WHERE" gives none; "orders AS o," gives o.
            var secondPart = parts[1].ToUpperInvariant();
            if (secondPart == "AS" && parts.Length >= 3)
            {
                // Clean up alias (remove trailing parentheses, commas, etc.)
                alias = parts[2].TrimEnd(')', '(', ',', ';');
                alias = GetCleanIdentifier(alias);
            }
            else if (!SQLiteReservedKeywords.IsReservedStatic(secondPart) && secondPart != "ON" && secondPart != "WHERE" && 
                     secondPart != "SET" && secondPart != "INDEXED" && secondPart != "NOT" && secondPart != "USING")
            {
                alias = parts[1].TrimEnd(')', '(', ',', ';');
                alias = GetCleanIdentifier(alias);
            }
        }

        return new TableReference
        {
            Name = cleanName,
            Schema = schemaName,
            Alias = alias,
            SourceType = TableSourceType.Table
        };
    }

    /// <summary>
    /// Cleans an identifier by removing quotes and handling escaping.
    /// </summary>
    private static string GetCleanIdentifier(string identifier)
    {
        // Null or empty input is returned unchanged. Text under two characters is returned
        // trimmed, since it cannot hold a pair of quotes.
        if (string.IsNullOrEmpty(identifier))
            return identifier;

        var trimmed = identifier.Trim();
        if (trimmed.Length < 2)
            return trimmed;

        // Double-quoted (with doubled quote escaping)
        if (trimmed.StartsWith('"') && trimmed.EndsWith('"'))
            return trimmed[1..^1].Replace("\"\"", "\"");

        // Backtick-quoted (with doubled backtick escaping)
        if (trimmed.StartsWith('`') && trimmed.EndsWith('`'))
            return trimmed[1..^1].Replace("``", "`");

        // Square-bracket-quoted (with doubled bracket escaping)
        if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
            return trimmed[1..^1].Replace("]]", "]");

        // Example: [my]]t] becomes my]t and "a""b" becomes a"b. An unquoted name is only trimmed.
        return trimmed;
    }

    /// <summary>
    /// Gets the full text of a parser context.
    /// </summary>
    private static string GetFullText(ParserRuleContext context)
    {
        // The original character stream is sliced from the first token's start to the last token's
        // stop. This keeps the whitespace the text pass splits on, which the context's own GetText
        // drops when it joins token texts.
        if (context.Start == null || context.Stop == null)
            return string.Empty;

        var inputStream = context.Start.InputStream;
        if (inputStream == null)
            return string.Empty;

        return inputStream.GetText(new Interval(context.Start.StartIndex, context.Stop.StopIndex));
    }
}
