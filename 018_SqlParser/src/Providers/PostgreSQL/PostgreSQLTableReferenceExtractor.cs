/*
 * Collects the tables, CTEs and derived tables a PostgreSQL query uses, in two passes that share
 * two lists. A recursive walk of the ANTLR parse tree tells nodes apart by their context class
 * name. It fills the result list and a separate list of CTE definitions, and each CTE is also put
 * in the result. Plain table entries whose unqualified name matches a CTE are then rewritten as
 * CTE references. Last, the query text is scanned after FROM and JOIN keywords, and any table the
 * walk did not record is appended, mapped onto a CTE in the same way.
 */
using SqlParser.Core;
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;

namespace SqlParser.Providers.PostgreSQL;

internal static class PostgreSQLTableReferenceExtractor
{
    /// <summary>
    /// Any object other than a ParserRuleContext yields an empty list. The full walk runs first
    /// because ResolveCteReferences and the text pass both look names up in the complete CTE list.
    /// Entries keep discovery order: tree results first, then text-only results.
    /// </summary>
    public static IReadOnlyList<TableReference> ExtractTableReferences(object context)
    {
        if (context is not ParserRuleContext parserContext)
        {
            return [];
        }

        var tables = new List<TableReference>();
        var ctes = new List<TableReference>();

        WalkTreeForTables(parserContext, tables, ctes);
        ResolveCteReferences(tables, ctes);

        // The text pass reads the original characters the context covers, so a table the walk did
        // not record can still be found; it is skipped when no text can be recovered.
        var fullText = GetFullText(parserContext);
        if (!string.IsNullOrEmpty(fullText))
        {
            SupplementWithTextExtraction(fullText, tables, ctes);
        }

        return tables;
    }

    private static void SupplementWithTextExtraction(string sql, List<TableReference> tables, List<TableReference> ctes)
    {
        var textTables = ExtractTablesFromText(sql);
        foreach (var textTable in textTables)
        {
            // A text entry counts as known when any of three case-insensitive tests holds. Its
            // name, schema and alias all match an entry; or it has an alias some entry already
            // uses; or it has no alias and some entry has its name, whatever that entry's schema
            // or alias. Example: the walk recorded public.orders with alias o and the text gives
            // orders with no alias, so the third test matches and nothing is added.
            var alreadyExists = tables.Any(t =>
                (string.Equals(t.Name, textTable.Name, StringComparison.OrdinalIgnoreCase) &&
                 string.Equals(t.Schema, textTable.Schema, StringComparison.OrdinalIgnoreCase) &&
                 string.Equals(t.Alias, textTable.Alias, StringComparison.OrdinalIgnoreCase))
                ||
                (!string.IsNullOrEmpty(textTable.Alias) &&
                 string.Equals(t.Alias, textTable.Alias, StringComparison.OrdinalIgnoreCase))
                ||
                (string.Equals(t.Name, textTable.Name, StringComparison.OrdinalIgnoreCase) &&
                 string.IsNullOrEmpty(textTable.Alias)));

            if (!alreadyExists)
            {
                // Only a text entry without a schema can match a CTE; it takes the CTE's name,
                // columns and source tables but keeps the alias read from the text.
                var matchingCte = ctes.FirstOrDefault(c =>
                    string.Equals(c.Name, textTable.Name, StringComparison.OrdinalIgnoreCase) &&
                    string.IsNullOrEmpty(textTable.Schema));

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
                    tables.Add(textTable);
                }
            }
        }
    }

    /// <summary>
    /// Matching is by runtime class name, so renaming a grammar rule makes its branch silently stop
    /// matching. A CTE node returns before its children are visited, so tables named only inside a
    /// CTE body are not listed here. A table_ref is recorded and its children are still visited, so
    /// joins and subqueries nested under it are reached.
    /// </summary>
    private static void WalkTreeForTables(ParserRuleContext context, List<TableReference> tables, List<TableReference> ctes)
    {
        var contextName = context.GetType().Name;

        if (contextName == "Common_table_exprContext")
        {
            var cte = ExtractCte(context);
            // CTEs are deduplicated by exact, case-sensitive name, so a later CTE with the same
            // name is ignored together with its subtree.
            if (cte != null && !ctes.Any(c => c.Name == cte.Name))
            {
                ctes.Add(cte);
                tables.Add(cte);
            }
            return;
        }

        if (contextName == "Table_refContext")
        {
            var tableRef = ExtractTableRef(context);
            // Duplicates are judged by ordinal name, schema and alias, so one table under two
            // aliases gives two entries.
            if (tableRef != null && !tables.Any(t => t.Name == tableRef.Name && t.Schema == tableRef.Schema && t.Alias == tableRef.Alias))
            {
                tables.Add(tableRef);
            }
        }
        else if (contextName == "Relation_exprContext")
        {
            // A relation_expr with a table_ref anywhere above it is already covered by that entry,
            // so only one with no such ancestor is recorded, and its check ignores alias because
            // ExtractRelationExpr never sets one.
            var parent = context.Parent;
            while (parent != null)
            {
                if (parent.GetType().Name == "Table_refContext")
                {
                    break;
                }
                parent = parent.Parent;
            }

            if (parent == null)
            {
                var tableRef = ExtractRelationExpr(context);
                if (tableRef != null && !tables.Any(t => t.Name == tableRef.Name && t.Schema == tableRef.Schema))
                {
                    tables.Add(tableRef);
                }
            }
        }

        for (var i = 0; i < context.ChildCount; i++)
        {
            if (context.GetChild(i) is ParserRuleContext childContext)
            {
                WalkTreeForTables(childContext, tables, ctes);
            }
        }
    }

    /// <summary>
    /// For WITH x(a, b) AS (...) the exposed columns are a and b and no source tables are kept.
    /// Without a column list, PostgreSQLDerivedTableAnalyzer derives columns and source tables from
    /// the whole CTE node. A missing or empty name gives null.
    /// </summary>
    private static TableReference? ExtractCte(ParserRuleContext context)
    {
        string? name = null;
        var columns = new List<string>();

        for (var i = 0; i < context.ChildCount; i++)
        {
            var child = context.GetChild(i);
            var childName = child.GetType().Name;

            if (childName == "NameContext")
            {
                name = GetCleanIdentifier(child.GetText());
            }
            else if (childName == "Name_list_Context")
            {
                ExtractColumnNames(child as ParserRuleContext, columns);
            }
        }

        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        IReadOnlyList<string> exposedColumns;
        IReadOnlyList<TableReference>? sourceTables = null;

        if (columns.Count > 0)
        {
            exposedColumns = columns;
        }
        else
        {
            var analysis = PostgreSQLDerivedTableAnalyzer.AnalyzeDerivedTable(context);
            exposedColumns = analysis.ExposedColumns;
            sourceTables = analysis.SourceTables;
        }

        return new TableReference
        {
            Name = name,
            SourceType = TableSourceType.CommonTableExpression,
            ExposedColumns = exposedColumns,
            SourceTables = sourceTables
        };
    }

    /// <summary>
    /// Collects every name node under the list at any depth, left to right, without looking inside
    /// a name node; empty names are skipped.
    /// </summary>
    private static void ExtractColumnNames(ParserRuleContext? context, List<string> columns)
    {
        if (context == null)
        {
            return;
        }

        for (var i = 0; i < context.ChildCount; i++)
        {
            var child = context.GetChild(i);
            if (child.GetType().Name == "NameContext")
            {
                var name = GetCleanIdentifier(child.GetText());
                if (!string.IsNullOrEmpty(name))
                {
                    columns.Add(name);
                }
            }
            else if (child is ParserRuleContext childContext)
            {
                ExtractColumnNames(childContext, columns);
            }
        }
    }

    /// <summary>
    /// For a named relation such as public.orders AS o, the result has name orders, schema public
    /// and alias o. A subquery with an alias becomes a derived-table entry whose name and alias are
    /// both that alias, with columns from PostgreSQLDerivedTableAnalyzer. A subquery without an
    /// alias gives null, though the walker still descends into it.
    /// </summary>
    private static TableReference? ExtractTableRef(ParserRuleContext context)
    {
        string? name = null;
        string? schema = null;
        string? alias = null;
        ParserRuleContext? selectWithParensContext = null;

        for (var i = 0; i < context.ChildCount; i++)
        {
            var child = context.GetChild(i);
            var childName = child.GetType().Name;

            if (childName == "Relation_exprContext")
            {
                var (s, n) = ExtractQualifiedName(child as ParserRuleContext);
                schema = s;
                name = n;
            }
            else if (childName == "Select_with_parensContext")
            {
                selectWithParensContext = child as ParserRuleContext;
            }
            else if (childName == "Alias_clauseContext" || childName == "Func_alias_clauseContext")
            {
                alias = ExtractAlias(child as ParserRuleContext);
            }
        }

        if (selectWithParensContext != null)
        {
            if (!string.IsNullOrEmpty(alias))
            {
                var analysis = PostgreSQLDerivedTableAnalyzer.AnalyzeDerivedTable(selectWithParensContext);

                return new TableReference
                {
                    Name = alias,
                    Alias = alias,
                    SourceType = TableSourceType.DerivedTable,
                    ExposedColumns = analysis.ExposedColumns,
                    SourceTables = analysis.SourceTables
                };
            }

            return null;
        }

        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        return new TableReference
        {
            Name = name,
            Schema = schema,
            Alias = alias,
            SourceType = TableSourceType.Table
        };
    }

    private static TableReference? ExtractRelationExpr(ParserRuleContext context)
    {
        var (schema, name) = ExtractQualifiedName(context);

        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        return new TableReference
        {
            Name = name,
            Schema = schema,
            SourceType = TableSourceType.Table
        };
    }

    /// <summary>
    /// Returns at the first child that is either a qualified_name, split by ParseQualifiedName, or
    /// a bare colid, which gives a name with no schema; with neither, both parts are null.
    /// </summary>
    private static (string? schema, string? name) ExtractQualifiedName(ParserRuleContext? context)
    {
        if (context == null)
        {
            return (null, null);
        }

        for (var i = 0; i < context.ChildCount; i++)
        {
            var child = context.GetChild(i);
            var childName = child.GetType().Name;

            if (childName == "Qualified_nameContext")
            {
                return ParseQualifiedName(child as ParserRuleContext);
            }

            if (childName == "ColidContext")
            {
                return (null, GetCleanIdentifier(child.GetText()));
            }
        }

        return (null, null);
    }

    /// <summary>
    /// The colid child is the first part and each attr_name under the indirection adds another. One
    /// part gives a name, two give schema and name, and three or more keep only the last two, so
    /// db.sales.orders gives schema sales and name orders. With no colid the name comes back null,
    /// which callers catch with string.IsNullOrEmpty.
    /// </summary>
    private static (string? schema, string name) ParseQualifiedName(ParserRuleContext? context)
    {
        if (context == null)
        {
            return (null, null!);
        }

        string? firstPart = null;
        var additionalParts = new List<string>();

        for (var i = 0; i < context.ChildCount; i++)
        {
            var child = context.GetChild(i);
            var childName = child.GetType().Name;

            if (childName == "ColidContext")
            {
                firstPart = GetCleanIdentifier(child.GetText());
            }
            else if (childName == "IndirectionContext")
            {
                ExtractIndirectionParts(child as ParserRuleContext, additionalParts);
            }
        }

        if (string.IsNullOrEmpty(firstPart))
        {
            return (null, null!);
        }

        if (additionalParts.Count == 0)
        {
            return (null, firstPart);
        }

        if (additionalParts.Count == 1)
        {
            return (firstPart, additionalParts[0]);
        }

        return (additionalParts[^2], additionalParts[^1]);
    }

    /// <summary>
    /// Only attr_name children of indirection_el nodes are taken, in order; other elements add no
    /// part.
    /// </summary>
    private static void ExtractIndirectionParts(ParserRuleContext? context, List<string> parts)
    {
        if (context == null)
        {
            return;
        }

        for (var i = 0; i < context.ChildCount; i++)
        {
            var child = context.GetChild(i);
            if (child.GetType().Name == "Indirection_elContext")
            {
                if (child is ParserRuleContext indirectionEl)
                {
                    for (var j = 0; j < indirectionEl.ChildCount; j++)
                    {
                        var elChild = indirectionEl.GetChild(j);
                        if (elChild.GetType().Name == "Attr_nameContext")
                        {
                            parts.Add(GetCleanIdentifier(elChild.GetText()));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Gives the first colid child, unquoted, or null when there is none.
    /// </summary>
    private static string? ExtractAlias(ParserRuleContext? context)
    {
        if (context == null)
        {
            return null;
        }

        for (var i = 0; i < context.ChildCount; i++)
        {
            var child = context.GetChild(i);
            var childName = child.GetType().Name;

            if (childName == "ColidContext")
            {
                return GetCleanIdentifier(child.GetText());
            }
        }

        return null;
    }

    /// <summary>
    /// Rewrites in place each plain table entry that has no schema and whose name matches a CTE
    /// case-insensitively, keeping its alias and taking the CTE's name and columns. CTE and
    /// derived-table entries are skipped, so the CTE definitions stay as they are. Example: in WITH
    /// recent AS (...) SELECT ... FROM recent r, the entry recent with alias r becomes a CTE entry
    /// with alias r.
    /// </summary>
    private static void ResolveCteReferences(List<TableReference> tables, List<TableReference> ctes)
    {
        for (var i = 0; i < tables.Count; i++)
        {
            var table = tables[i];

            if (table.SourceType != TableSourceType.Table)
            {
                continue;
            }

            var matchingCte = ctes.FirstOrDefault(c =>
                string.Equals(c.Name, table.Name, StringComparison.OrdinalIgnoreCase) &&
                string.IsNullOrEmpty(table.Schema));

            if (matchingCte != null)
            {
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

    /// <summary>
    /// JOIN alone already matches every join form, so the longer forms mostly hit the same spot
    /// again; the name-and-alias check in ExtractTablesAfterKeyword keeps those repeats out.
    /// </summary>
    private static IReadOnlyList<TableReference> ExtractTablesFromText(string sql)
    {
        var tables = new List<TableReference>();
        var upperSql = sql.ToUpperInvariant();

        ExtractTablesAfterKeyword(sql, upperSql, "FROM", tables);
        ExtractTablesAfterKeyword(sql, upperSql, "JOIN", tables);
        ExtractTablesAfterKeyword(sql, upperSql, "INNER JOIN", tables);
        ExtractTablesAfterKeyword(sql, upperSql, "LEFT JOIN", tables);
        ExtractTablesAfterKeyword(sql, upperSql, "LEFT OUTER JOIN", tables);
        ExtractTablesAfterKeyword(sql, upperSql, "RIGHT JOIN", tables);
        ExtractTablesAfterKeyword(sql, upperSql, "RIGHT OUTER JOIN", tables);
        ExtractTablesAfterKeyword(sql, upperSql, "FULL JOIN", tables);
        ExtractTablesAfterKeyword(sql, upperSql, "FULL OUTER JOIN", tables);
        ExtractTablesAfterKeyword(sql, upperSql, "CROSS JOIN", tables);
        ExtractTablesAfterKeyword(sql, upperSql, "NATURAL JOIN", tables);

        return tables;
    }

    /// <summary>
    /// Keywords are found in the upper-cased copy and the table is parsed from the original at the
    /// same index, so names keep their case. This works because ToUpperInvariant maps each UTF-16
    /// character to exactly one.
    /// </summary>
    private static void ExtractTablesAfterKeyword(string sql, string upperSql, string keyword, List<TableReference> tables)
    {
        var searchStart = 0;
        while (searchStart < upperSql.Length)
        {
            var keywordIndex = upperSql.IndexOf(keyword, searchStart, StringComparison.Ordinal);
            if (keywordIndex < 0)
            {
                break;
            }

            // A letter or digit just before or after the match, as in FROMAGE or JOINT, means the
            // keyword is part of a longer word, so the search moves on.
            if (keywordIndex > 0 && char.IsLetterOrDigit(upperSql[keywordIndex - 1]))
            {
                searchStart = keywordIndex + keyword.Length;
                continue;
            }

            var afterKeyword = keywordIndex + keyword.Length;
            if (afterKeyword < upperSql.Length && char.IsLetterOrDigit(upperSql[afterKeyword]))
            {
                searchStart = afterKeyword;
                continue;
            }

            // When the nearest unclosed parenthesis before the keyword opens a call to extract,
            // substring, trim or overlay, as in extract(year FROM d), the FROM belongs to the call
            // and names no table.
            var depth = 0;
            var open = keywordIndex - 1;
            while (open >= 0 && (upperSql[open] != '(' || depth > 0))
            {
                depth += upperSql[open] == ')' ? 1 : upperSql[open] == '(' ? -1 : 0;
                open--;
            }

            var callee = open >= 0 ? upperSql[..open].TrimEnd() : string.Empty;
            if (new[] { "EXTRACT", "SUBSTRING", "TRIM", "OVERLAY" }.Any(f => callee.EndsWith(f, StringComparison.Ordinal)))
            {
                searchStart = afterKeyword;
                continue;
            }

            var remainingSql = sql.Substring(afterKeyword).TrimStart();
            var table = ParseTableReference(remainingSql);

            if (table != null && !tables.Any(t => string.Equals(t.Name, table.Name, StringComparison.OrdinalIgnoreCase) && string.Equals(t.Alias, table.Alias, StringComparison.OrdinalIgnoreCase)))
            {
                tables.Add(table);
            }

            searchStart = afterKeyword;
        }
    }

    /// <summary>
    /// Splits on whitespace and reads the first word as the table and the second as its alias. For
    /// 'public.orders o WHERE', this gives schema public, name orders and alias o. For 'orders AS
    /// o,' the alias is o once the comma is trimmed, and 'orders WHERE' gives no alias. Text
    /// starting with a parenthesis or a reserved word gives null.
    /// </summary>
    private static TableReference? ParseTableReference(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        if (text.TrimStart().StartsWith('('))
        {
            return null;
        }

        var words = text.Split([' ', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return null;
        }

        var firstWord = words[0];

        if (PostgreSQLReservedKeywords.IsReservedStatic(firstWord))
        {
            return null;
        }

        string? schema = null;
        // Punctuation stuck to the word is cut off, so orders; and orders, both give orders. The
        // quotes come off after that and, for a qualified name, part by part below.
        var rawName = firstWord.TrimEnd(')', '(', ',', ';');
        var tableName = GetCleanIdentifier(rawName);

        if (string.IsNullOrEmpty(tableName))
        {
            return null;
        }

        // As in ParseQualifiedName, three or more parts keep only the last two.
        if (rawName.Contains('.'))
        {
            var parts = rawName.Split('.');
            if (parts.Length == 2)
            {
                schema = GetCleanIdentifier(parts[0]);
                tableName = GetCleanIdentifier(parts[1]);
            }
            else if (parts.Length >= 3)
            {
                schema = GetCleanIdentifier(parts[^2]);
                tableName = GetCleanIdentifier(parts[^1]);
            }
        }

        string? alias = null;
        // A comma right after the name ends this table, so in a, b the b is the next table.
        if (words.Length >= 2 && !firstWord.EndsWith(','))
        {
            var second = words[1].ToUpperInvariant();

            if (second == "AS" && words.Length >= 3)
            {
                alias = words[2].TrimEnd(')', '(', ',', ';');
                alias = GetCleanIdentifier(alias);
            }
            else if (!PostgreSQLReservedKeywords.IsReservedStatic(second) &&
                     second != "ON" && second != "WHERE" && second != "SET" &&
                     second != "USING" && second != "TABLESAMPLE")
            {
                alias = words[1].TrimEnd(')', '(', ',', ';');
                alias = GetCleanIdentifier(alias);
            }
        }

        return new TableReference
        {
            Name = tableName,
            Schema = schema,
            Alias = alias,
            SourceType = TableSourceType.Table
        };
    }

    /// <summary>
    /// Trims whitespace and, for a double-quoted identifier, drops the outer quotes and turns each
    /// doubled quote into one, so "My""Table" gives My"Table; unquoted text keeps its case.
    /// </summary>
    private static string GetCleanIdentifier(string identifier)
    {
        if (string.IsNullOrEmpty(identifier))
        {
            return identifier;
        }

        var trimmed = identifier.Trim();
        if (trimmed.Length >= 2 && trimmed.StartsWith('"') && trimmed.EndsWith('"'))
        {
            return trimmed[1..^1].Replace("\"\"", "\"");
        }

        return trimmed;
    }

    /// <summary>
    /// Takes the source characters from the first token's start to the last token's stop, both
    /// inclusive. Gives an empty string if either token or the input stream is missing.
    /// </summary>
    private static string GetFullText(ParserRuleContext context)
    {
        if (context.Start == null || context.Stop == null)
        {
            return string.Empty;
        }

        var inputStream = context.Start.InputStream;
        if (inputStream == null)
        {
            return string.Empty;
        }

        return inputStream.GetText(new Antlr4.Runtime.Misc.Interval(context.Start.StartIndex, context.Stop.StopIndex));
    }
}
