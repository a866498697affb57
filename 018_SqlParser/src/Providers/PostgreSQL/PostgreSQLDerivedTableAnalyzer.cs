/*
 * Works out which columns a PostgreSQL subquery or CTE body exposes, and, when its target list uses
 * a wildcard, which tables it reads from. The first simple SELECT of the node is read: each target
 * gives its alias, or the last name of a plain column reference; "*" and "t.*" set the wildcard
 * flag, and then the tables of its FROM clause become the source tables. Empty lists are reported
 * as null.
 */
using Antlr4.Runtime;
using SqlParser.Core;

namespace SqlParser.Providers.PostgreSQL;

internal static class PostgreSQLDerivedTableAnalyzer
{
    public static DerivedTableAnalysisResult AnalyzeDerivedTable(ParserRuleContext context)
    {
        var select = FindFirst(context, "Simple_selectContext");
        if (select == null)
            return DerivedTableAnalysisResult.Empty;

        var columns = new List<string>();
        var sources = new List<TableReference>();
        var hasStar = false;

        for (var i = 0; i < select.ChildCount; i++)
        {
            if (select.GetChild(i) is not ParserRuleContext child)
                continue;

            if (child.GetType().Name == "Target_listContext")
            {
                for (var j = 0; j < child.ChildCount; j++)
                {
                    if (child.GetChild(j) is not ParserRuleContext target)
                        continue;
                    var text = target.GetText();
                    if (text == "*" || text.EndsWith(".*"))
                        hasStar = true;
                    else if (ReadTargetName(target) is { } name)
                        columns.Add(name);
                }
            }
            else if (child.GetType().Name == "From_clauseContext")
            {
                CollectTables(child, sources);
            }
        }

        return new DerivedTableAnalysisResult
        {
            ExposedColumns = columns.Count > 0 ? columns : null,
            SourceTables = hasStar && sources.Count > 0 ? sources : null,
            HasSelectStar = hasStar
        };
    }

    private static string? ReadTargetName(ParserRuleContext target)
    {
        // "a_expr AS label" or "a_expr label": the label; otherwise a plain column reference.
        if (target.ChildCount > 1)
            return Clean(target.GetChild(target.ChildCount - 1).GetText());

        var columnRef = FindFirst(target, "ColumnrefContext");
        if (columnRef == null || columnRef.GetText() != target.GetText())
            return null;
        var parts = columnRef.GetText().Split('.');
        return Clean(parts[^1]);
    }

    private static void CollectTables(ParserRuleContext context, List<TableReference> sources)
    {
        if (context.GetType().Name == "Relation_exprContext")
        {
            var name = FindFirst(context, "Qualified_nameContext")?.GetText();
            if (!string.IsNullOrEmpty(name))
            {
                var parts = name.Split('.');
                string? alias = null;
                if (context.Parent is ParserRuleContext tableRef)
                {
                    for (var i = 0; i < tableRef.ChildCount; i++)
                    {
                        if (tableRef.GetChild(i).GetType().Name == "Alias_clauseContext" && tableRef.GetChild(i) is ParserRuleContext aliasClause)
                            alias = Clean(FindFirst(aliasClause, "ColidContext")?.GetText() ?? "");
                    }
                }
                sources.Add(new TableReference
                {
                    Name = Clean(parts[^1]),
                    Schema = parts.Length > 1 ? Clean(parts[^2]) : null,
                    Alias = string.IsNullOrEmpty(alias) ? null : alias,
                    SourceType = TableSourceType.Table
                });
            }
            return;
        }

        for (var i = 0; i < context.ChildCount; i++)
        {
            if (context.GetChild(i) is ParserRuleContext child && child.GetType().Name != "Select_with_parensContext")
                CollectTables(child, sources);
        }
    }

    private static ParserRuleContext? FindFirst(ParserRuleContext context, string typeName)
    {
        if (context.GetType().Name == typeName)
            return context;
        for (var i = 0; i < context.ChildCount; i++)
        {
            if (context.GetChild(i) is ParserRuleContext child && FindFirst(child, typeName) is { } found)
                return found;
        }
        return null;
    }

    private static string Clean(string identifier)
    {
        var text = identifier.Trim();
        if (text.Length >= 2 && text[0] == '"' && text[^1] == '"')
            return text[1..^1].Replace("\"\"", "\"");
        return text;
    }
}
