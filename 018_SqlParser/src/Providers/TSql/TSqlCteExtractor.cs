/*
 * Builds a TableReference for one common table expression from its parse-tree node, so a CTE can
 * be offered like a table with its own columns. The name is the first identifier child. The
 * exposed columns come from an explicit column list when there is one; otherwise the body is
 * handed to TSqlDerivedTableAnalyzer. For a recursive body joined by UNION ALL, only the first
 * query specification, the anchor, is analysed; a small downward search over Query_expression and
 * Query_specification contexts finds it.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlParser.Providers.TSql;

/// <summary>
/// Extracts Common Table Expression (CTE) definitions from SQL Server parse trees.
/// Handles both simple CTEs and recursive CTEs with column list.
/// </summary>
internal static class TSqlCteExtractor
{
    /// <summary>
    /// Extracts a CTE definition from a Common_table_expressionContext node.
    /// </summary>
    /// <param name="context">The Common_table_expression context node</param>
    /// <returns>TableReference representing the CTE, or null if extraction fails</returns>
    public static TableReference? ExtractFromCommonTableExpression(ParserRuleContext context)
    {
        string? cteName = null;
        List<string>? explicitColumns = null;
        Core.DerivedTableAnalysisResult? analysis = null;
        ParserRuleContext? selectStatement = null;

        // First pass: extract name, column list and body
        for (var i = 0; i < context.ChildCount; i++)
        {
            if (context.GetChild(i) is not ParserRuleContext childCtx)
            {
                continue;
            }

            var ctxName = childCtx.GetType().Name;

            // Only the first Id_Context is taken as the name; later direct identifiers are
            // ignored.
            if (ctxName == "Id_Context" && cteName == null)
            {
                // First Id_Context is the CTE name
                cteName = TSqlIdentifierHelper.StripBrackets(childCtx.GetText());
            }
            else if (ctxName == "Column_name_listContext")
            {
                // An empty column list comes back as null, so it counts as absent and the body is
                // analysed instead.
                explicitColumns = ExtractColumnNamesFromColumnNameList(childCtx);
            }
            else if (ctxName == "Select_statementContext")
            {
                selectStatement = childCtx;
            }
        }

        // A missing identifier, or one that is empty after bracket stripping, yields no CTE at
        // all.
        if (string.IsNullOrEmpty(cteName))
        {
            return null;
        }

        // Without an explicit column list, analyze the CTE body. For recursive CTEs
        // (UNION ALL), only the anchor query defines the exposed columns.
        if (explicitColumns == null && selectStatement != null)
        {
            // For "WITH r AS (SELECT 1 AS n UNION ALL SELECT n + 1 FROM r)" the anchor is "SELECT
            // 1 AS n", so the exposed columns are ["n"] and the recursive member, which reads r
            // itself, is never analysed.
            var anchorQuery = FindAnchorQueryForRecursiveCte(selectStatement);
            if (anchorQuery != null)
            {
                analysis = TSqlDerivedTableAnalyzer.AnalyzeDerivedTable(anchorQuery);
            }
            else
            {
                // A body with no UNION ALL is analysed whole, and the analyzer reads whichever
                // query specification it finds inside it.
                analysis = TSqlDerivedTableAnalyzer.AnalyzeDerivedTable(selectStatement);
            }
        }

        // Explicit columns take precedence over the analyzed ones
        var exposedColumns = explicitColumns ?? analysis?.ExposedColumns;

        // For "WITH c(a, b) AS (SELECT x, y FROM t)" this exposes ["a", "b"], and SourceTables
        // stays null because no analysis ran.
        return new TableReference
        {
            Name = cteName,
            SourceType = TableSourceType.CommonTableExpression,
            ExposedColumns = exposedColumns,
            SourceTables = analysis?.SourceTables
        };
    }

    /// <summary>
    /// Finds the anchor query (first query specification) of a recursive CTE body.
    /// Returns null if the body does not contain UNION ALL.
    /// </summary>
    private static ParserRuleContext? FindAnchorQueryForRecursiveCte(ParserRuleContext selectStatement)
    {
        // Only a direct Query_expressionContext child of the select statement is checked; a body
        // without one is not treated as recursive.
        var queryExpression = FindChildByTypeName(selectStatement, "Query_expressionContext");
        if (queryExpression == null)
        {
            return null;
        }

        if (!ContainsUnionAll(queryExpression))
        {
            return null;
        }

        return FindFirstQuerySpecification(queryExpression);
    }

    /// <summary>
    /// Checks whether a query expression (or a nested one) contains UNION ALL.
    /// </summary>
    private static bool ContainsUnionAll(ParserRuleContext queryExpression)
    {
        var hasUnion = false;
        var hasAll = false;

        for (var i = 0; i < queryExpression.ChildCount; i++)
        {
            var child = queryExpression.GetChild(i);
            var text = child.GetText();

            // UNION and ALL are matched on the text of direct children, and ALL counts only after
            // UNION has been seen, so "UNION ALL" qualifies and a lone "UNION" does not.
            if (text.Equals("UNION", StringComparison.OrdinalIgnoreCase))
            {
                hasUnion = true;
            }
            else if (text.Equals("ALL", StringComparison.OrdinalIgnoreCase) && hasUnion)
            {
                hasAll = true;
            }

            // A nested query expression that itself contains UNION ALL settles the answer at once.
            if (child is ParserRuleContext childCtx &&
                childCtx.GetType().Name == "Query_expressionContext" &&
                ContainsUnionAll(childCtx))
            {
                return true;
            }
        }

        return hasUnion && hasAll;
    }

    /// <summary>
    /// Finds the first query specification, descending through nested query expressions.
    /// </summary>
    private static ParserRuleContext? FindFirstQuerySpecification(ParserRuleContext context)
    {
        if (context.GetType().Name == "Query_specificationContext")
        {
            return context;
        }

        // The search is depth-first and left to right, but it only goes through
        // Query_expressionContext children; a query specification under any other wrapper is not
        // reached.
        for (var i = 0; i < context.ChildCount; i++)
        {
            if (context.GetChild(i) is not ParserRuleContext childCtx)
            {
                continue;
            }

            var ctxName = childCtx.GetType().Name;

            if (ctxName == "Query_specificationContext")
            {
                return childCtx;
            }

            if (ctxName == "Query_expressionContext")
            {
                var nested = FindFirstQuerySpecification(childCtx);
                if (nested != null)
                {
                    return nested;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Finds the first direct child whose context type has the given name.
    /// </summary>
    private static ParserRuleContext? FindChildByTypeName(ParserRuleContext context, string typeName)
    {
        // Only direct children are checked, and the first match is returned.
        for (var i = 0; i < context.ChildCount; i++)
        {
            if (context.GetChild(i) is ParserRuleContext childCtx &&
                childCtx.GetType().Name == typeName)
            {
                return childCtx;
            }
        }

        return null;
    }

    /// <summary>
    /// Extracts column names from a column name list context.
    /// </summary>
    private static List<string>? ExtractColumnNamesFromColumnNameList(ParserRuleContext context)
    {
        var columns = new List<string>();

        for (var i = 0; i < context.ChildCount; i++)
        {
            if (context.GetChild(i) is not ParserRuleContext childCtx)
            {
                continue;
            }

            // Only Id_Context children are names; commas and other tokens are skipped, and names
            // that are empty after bracket stripping are dropped.
            if (childCtx.GetType().Name == "Id_Context")
            {
                var columnName = TSqlIdentifierHelper.StripBrackets(childCtx.GetText());
                if (!string.IsNullOrEmpty(columnName))
                {
                    columns.Add(columnName);
                }
            }
        }

        return columns.Count > 0 ? columns : null;
    }
}
