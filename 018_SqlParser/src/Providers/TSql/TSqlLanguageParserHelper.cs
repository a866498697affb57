/*
 * Joins the T-SQL parse tree to the extractors. The table walk lives here: it visits the tree once,
 * turns each CTE into a CTE reference (TSqlCteExtractor), each FROM/JOIN/APPLY item into a table,
 * table-valued function, table variable or derived table (TSqlDerivedTableAnalyzer), and each
 * INSERT/UPDATE/DELETE target into a table. Plain names that match a CTE become references to it,
 * and when the tree gives no table, the text-pattern extractor reads them from the text.
 * Variables, columns and the clause come from their own extractors.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;

namespace SqlParser.Providers.TSql;

internal static class TSqlLanguageParserHelper
{
    public static IReadOnlyList<TableReference> ExtractTableReferences(ParserRuleContext context)
    {
        var tables = new List<TableReference>();
        var ctes = new List<TableReference>();
        var targets = new List<TableReference>();

        WalkTreeForTables(context, tables, ctes, targets);

        // A DML target that names an alias of a FROM item ("UPDATE o SET ... FROM Orders o") is that
        // item, not another table.
        foreach (var target in targets)
        {
            if (string.IsNullOrEmpty(target.Schema) && tables.Any(t => string.Equals(t.Alias, target.Name, StringComparison.OrdinalIgnoreCase)))
                continue;
            if (!tables.Any(t => SameTable(t, target)))
                tables.Add(target);
        }

        for (var i = 0; i < tables.Count; i++)
        {
            var table = tables[i];
            if (table.SourceType != TableSourceType.Table || !string.IsNullOrEmpty(table.Schema))
                continue;
            var cte = ctes.FirstOrDefault(c => string.Equals(c.Name, table.Name, StringComparison.OrdinalIgnoreCase));
            if (cte != null && !ReferenceEquals(cte, table))
            {
                tables[i] = new TableReference
                {
                    Name = cte.Name,
                    Alias = table.Alias,
                    SourceType = TableSourceType.CommonTableExpression,
                    ExposedColumns = cte.ExposedColumns,
                    SourceTables = cte.SourceTables
                };
            }
        }

        // An unfinished statement can leave its tables out of the tree; the text scan then finds them.
        var sql = GetFullText(context);
        if (!string.IsNullOrEmpty(sql) && tables.All(t => t.SourceType == TableSourceType.CommonTableExpression))
        {
            foreach (var textTable in TSqlTextPatternTableExtractor.ExtractTablesFromSqlText(sql))
            {
                var known = tables.Any(t =>
                    string.Equals(t.Name, textTable.Name, StringComparison.OrdinalIgnoreCase) &&
                    (string.IsNullOrEmpty(textTable.Alias) || string.Equals(t.Alias, textTable.Alias, StringComparison.OrdinalIgnoreCase)));
                var aliasTaken = !string.IsNullOrEmpty(textTable.Alias) &&
                    tables.Any(t => string.Equals(t.Alias, textTable.Alias, StringComparison.OrdinalIgnoreCase));
                if (!known && !aliasTaken)
                    tables.Add(textTable);
            }
        }

        return tables;
    }

    public static IReadOnlyList<VariableReference> ExtractVariableReferences(ParserRuleContext context, int position)
        => TSqlVariableReferenceExtractor.ExtractVariableReferences(context, position);

    public static IReadOnlyList<ColumnReference> ExtractColumnReferences(ParserRuleContext context)
        => TSqlColumnReferenceExtractor.ExtractColumnReferences(context);

    /// <summary>
    /// The clause named by the clause node around the cursor; when its name says nothing (such as
    /// Dml_clause), the text before the cursor decides.
    /// </summary>
    public static SqlClause? GetCurrentClause(ParserRuleContext context, int position)
    {
        var clause = TSqlClauseDetector.Instance.GetCurrentClause(context, position);
        if (clause != SqlClause.Unknown)
            return clause;

        var sql = GetFullText(context);
        return sql.Length > 0 ? TSqlClauseDetector.Instance.DetectFromText(sql, position) : null;
    }

    private static void WalkTreeForTables(ParserRuleContext context, List<TableReference> tables, List<TableReference> ctes, List<TableReference> targets)
    {
        switch (context.GetType().Name)
        {
            case "Common_table_expressionContext":
                if (TSqlCteExtractor.ExtractFromCommonTableExpression(context) is { } cte &&
                    !ctes.Any(c => string.Equals(c.Name, cte.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    ctes.Add(cte);
                    tables.Add(cte);
                }
                break;

            case "Table_source_itemContext":
                if (ExtractTableSourceItem(context) is { } item && !tables.Any(t => SameTable(t, item) && t.Alias == item.Alias))
                    tables.Add(item);
                break;

            case "Ddl_objectContext":
                if (ExtractNamedTable(context, null, TableSourceType.Table) is { } target)
                    targets.Add(target);
                return;
        }

        for (var i = 0; i < context.ChildCount; i++)
        {
            if (context.GetChild(i) is ParserRuleContext child)
                WalkTreeForTables(child, tables, ctes, targets);
        }
    }

    private static TableReference? ExtractTableSourceItem(ParserRuleContext context)
    {
        string? alias = null;
        ParserRuleContext? derived = null;
        ParserRuleContext? name = null;
        var sourceType = TableSourceType.Table;
        string? variable = null;

        for (var i = 0; i < context.ChildCount; i++)
        {
            var child = context.GetChild(i);
            switch (child.GetType().Name)
            {
                case "As_table_aliasContext":
                    alias = TSqlParseTreeUtilities.ExtractAliasText((ParserRuleContext)child);
                    break;
                case "Derived_tableContext":
                    derived = (ParserRuleContext)child;
                    break;
                case "Full_table_nameContext":
                    name = (ParserRuleContext)child;
                    break;
                case "Function_callContext":
                    name = FindChild((ParserRuleContext)child, "Func_proc_name_schemaContext");
                    sourceType = TableSourceType.TableValuedFunction;
                    break;
                default:
                    if (child is ITerminalNode terminal && terminal.GetText().StartsWith('@'))
                        variable = terminal.GetText();
                    break;
            }
        }

        if (derived != null)
        {
            if (string.IsNullOrEmpty(alias))
                return null;
            var analysis = TSqlDerivedTableAnalyzer.AnalyzeDerivedTable(derived);
            return new TableReference
            {
                Name = alias,
                Alias = alias,
                SourceType = TableSourceType.DerivedTable,
                ExposedColumns = analysis.ExposedColumns,
                SourceTables = analysis.SourceTables
            };
        }

        if (variable != null)
            return new TableReference { Name = variable, Alias = alias, SourceType = TableSourceType.TableVariable };

        return name != null ? ExtractNamedTable(name, alias, sourceType) : null;
    }

    private static TableReference? ExtractNamedTable(ParserRuleContext nameContext, string? alias, TableSourceType sourceType)
    {
        var text = nameContext.GetText();
        if (text.StartsWith('@'))
            return new TableReference { Name = text, Alias = alias, SourceType = TableSourceType.TableVariable };

        var (name, schema, database) = TSqlIdentifierHelper.ParseIdentifierParts(text);
        if (string.IsNullOrEmpty(name))
            return null;

        return new TableReference
        {
            Name = name,
            Schema = schema,
            Database = database,
            Alias = alias,
            SourceType = name.StartsWith('#') ? TableSourceType.TemporaryTable : sourceType
        };
    }

    private static ParserRuleContext? FindChild(ParserRuleContext context, string typeName)
    {
        for (var i = 0; i < context.ChildCount; i++)
        {
            if (context.GetChild(i) is ParserRuleContext child && child.GetType().Name == typeName)
                return child;
        }
        return null;
    }

    private static bool SameTable(TableReference a, TableReference b) =>
        string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(a.Schema ?? "", b.Schema ?? "", StringComparison.OrdinalIgnoreCase);

    private static string GetFullText(ParserRuleContext context)
    {
        var stream = context.Start?.InputStream;
        return stream != null && stream.Size > 0
            ? stream.GetText(Antlr4.Runtime.Misc.Interval.Of(0, stream.Size - 1))
            : context.GetText();
    }
}
