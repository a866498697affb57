/*
 * Works out which columns a SQLite subquery or CTE body exposes, and, when its result columns use a
 * wildcard, which tables it reads from. The first SELECT core of the node is read: each result
 * column gives its alias, or the column name of a plain column expression; "*" and "t.*" set the
 * wildcard flag, and then the FROM items of that core become the source tables. Empty lists are
 * reported as null.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;
using SqlParser.Core;

namespace SqlParser.Providers.SQLite;

internal static class SQLiteDerivedTableAnalyzer
{
    public static DerivedTableAnalysisResult AnalyzeDerivedTable(ParserRuleContext context)
    {
        var core = FindFirst(context, "Select_coreContext");
        if (core == null)
            return DerivedTableAnalysisResult.Empty;

        var columns = new List<string>();
        var sources = new List<TableReference>();
        var hasStar = false;

        for (var i = 0; i < core.ChildCount; i++)
        {
            if (core.GetChild(i) is not ParserRuleContext child)
                continue;

            switch (child.GetType().Name)
            {
                case "Result_columnContext":
                    if (child.GetText() == "*" || child.GetText().EndsWith(".*"))
                        hasStar = true;
                    else if (ReadResultColumnName(child) is { } name)
                        columns.Add(name);
                    break;
                case "Table_or_subqueryContext":
                case "Join_clauseContext":
                    CollectTables(child, sources);
                    break;
            }
        }

        return new DerivedTableAnalysisResult
        {
            ExposedColumns = columns.Count > 0 ? columns : null,
            SourceTables = hasStar && sources.Count > 0 ? sources : null,
            HasSelectStar = hasStar
        };
    }

    private static string? ReadResultColumnName(ParserRuleContext resultColumn)
    {
        string? expressionName = null;
        for (var i = 0; i < resultColumn.ChildCount; i++)
        {
            var child = resultColumn.GetChild(i);
            var name = child.GetType().Name;
            if (name == "Column_aliasContext")
                return Clean(child.GetText());
            if (name == "ExprContext" && child is ParserRuleContext expr)
            {
                // A plain column expression: its last child is the column name ("o.Name" or "Name").
                var last = expr.ChildCount > 0 ? expr.GetChild(expr.ChildCount - 1) : null;
                if (last is ParserRuleContext lastRule && lastRule.GetType().Name == "Column_nameContext")
                    expressionName = Clean(lastRule.GetText());
            }
        }
        return expressionName;
    }

    private static void CollectTables(ParserRuleContext context, List<TableReference> sources)
    {
        if (context.GetType().Name == "Table_or_subqueryContext")
        {
            string? schema = null, name = null, alias = null;
            for (var i = 0; i < context.ChildCount; i++)
            {
                var child = context.GetChild(i);
                switch (child.GetType().Name)
                {
                    case "Schema_nameContext": schema = Clean(child.GetText()); break;
                    case "Table_nameContext": name = Clean(child.GetText()); break;
                    case "Table_aliasContext": alias = Clean(child.GetText()); break;
                }
            }
            if (name != null)
                sources.Add(new TableReference { Name = name, Schema = schema, Alias = alias, SourceType = TableSourceType.Table });
            return;
        }

        for (var i = 0; i < context.ChildCount; i++)
        {
            if (context.GetChild(i) is ParserRuleContext child)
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
        if (text.Length >= 2 && (text[0] == '"' || text[0] == '`' || text[0] == '['))
            text = text[1..^1];
        return text;
    }
}
