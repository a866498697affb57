/*
 * Collects column references from an ANTLR parse tree by visiting every rule context whose
 * generated type name mentions a full column name, and turning each match's text into a
 * ColumnReference. ExtractColumnReferences is the entry point, and WalkTreeForColumns fills
 * one shared list depth-first, left to right, so entries follow source order.
 * ExtractColumnFromContext splits the dotted text of a match into table and column.
 * ExtractColumnAliasFromContext looks at the match's later siblings in its parent for a trailing
 * alias.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlParser.Providers.TSql;

/// <summary>
/// Helper class for extracting column references from ANTLR parse tree contexts
/// </summary>
internal static class TSqlColumnReferenceExtractor
{
    /// <summary>
    /// Any input that is not a ParserRuleContext, null included, yields an empty array rather than
    /// an exception.
    /// </summary>
    public static IReadOnlyList<ColumnReference> ExtractColumnReferences(object context)
    {
        // This will be called with ANTLR parse tree contexts
        if (context is not ParserRuleContext parserContext)
        {
            return Array.Empty<ColumnReference>();
        }

        var columns = new List<ColumnReference>();

        // Walk the tree to find column contexts
        WalkTreeForColumns(parserContext, columns);

        return columns;
    }

    private static void WalkTreeForColumns(ParserRuleContext context, List<ColumnReference> columns)
    {
        // Matching uses the generated context class name. Only Full_column_nameContext names a
        // column; a select-list element or a column alias around it would add its alias or the
        // whole element's text as a column, and the same column once more.
        var contextName = context.GetType().Name;

        // Check if this is a column context
        if (contextName.Contains("full_column_name", StringComparison.OrdinalIgnoreCase))
        {
            var column = ExtractColumnFromContext(context);
            if (column != null)
            {
                columns.Add(column);
            }
        }

        // Walk child rule contexts
        for (var i = 0; i < context.ChildCount; i++)
        {
            // Terminal tokens are skipped; only rule contexts are searched, in child order.
            if (context.GetChild(i) is ParserRuleContext childContext)
            {
                WalkTreeForColumns(childContext, columns);
            }
        }
    }

    /// <summary>
    /// GetText joins the token texts of the subtree, so spacing around the dots does not reach the
    /// split below.
    /// </summary>
    private static ColumnReference? ExtractColumnFromContext(ParserRuleContext context)
    {
        var text = context.GetText();
        // Parse formats like: table.column, column, [schema].[table].[column]
        var parts = TSqlParseTreeUtilities.ParseFullTableName(text);
        // A bare or qualified wildcard names no column, so it produces no reference.
        if (parts.Length == 0 || text == "*" || text.EndsWith(".*", StringComparison.Ordinal))
        {
            return null;
        }

        // Example: "dbo.Users.Id" splits into three parts, so the column is "Id" and the table is
        // the part just before it, "Users"; the schema part is dropped, and "Id" alone gives no
        // table.
        string? table = null;
        var column = parts.Last();

        if (parts.Length >= 2)
        {
            // Has table qualifier
            table = parts[^2];
        }

        // Try to extract alias if this is a select list element (e.g., "UserId AS UserReference")
        var alias = ExtractColumnAliasFromContext(context);

        // An empty qualifier, as in text such as ".Id", becomes a null Table rather than a table
        // with an empty name.
        return new ColumnReference
        {
            Name = column,
            Table = string.IsNullOrEmpty(table) ? null : new TableReference { Name = table },
            Alias = alias
        };
    }

    /// <summary>
    /// Extracts column alias from a select list element context (e.g., "UserId AS UserReference" -> "UserReference")
    /// </summary>
    private static string? ExtractColumnAliasFromContext(ParserRuleContext context)
    {
        // Walk up to find if this is part of a select_list_elem
        var parent = context.Parent as ParserRuleContext;
        if (parent != null)
        {
            // Check if parent has an alias after this context
            var foundSelf = false;
            // Nothing is examined until the context itself has been passed, so only children to
            // its right can supply an alias.
            for (var i = 0; i < parent.ChildCount; i++)
            {
                var child = parent.GetChild(i);

                if (child == context)
                {
                    foundSelf = true;
                    continue;
                }

                // Only terminal tokens are tested, and later rule-context siblings are passed
                // over; the first non-blank, non-comma token decides the result.
                if (foundSelf && child is ITerminalNode terminal)
                {
                    var text = terminal.GetText();
                    // Check for AS keyword followed by identifier, or just an identifier (implicit alias)
                    if (text.Equals("AS", StringComparison.OrdinalIgnoreCase))
                    {
                        // Next token should be the alias
                        if (i + 1 < parent.ChildCount)
                        {
                            // The child after AS is taken whole, whether it is a token or a rule
                            // context; if AS is the parent's last child, the loop ends and null is
                            // returned.
                            var aliasContext = parent.GetChild(i + 1);
                            return aliasContext.GetText();
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(text) && text != ",")
                    {
                        // Implicit alias (no AS keyword); an operator or parenthesis token is not one
                        return char.IsLetter(text[0]) || text[0] == '_' || text[0] == '[' || text[0] == '"' || text[0] == '\''
                            ? text
                            : null;
                    }
                }
            }
        }

        // Null when the context has no parent or no qualifying token follows it, for example "Id"
        // followed only by ",".
        return null;
    }
}
