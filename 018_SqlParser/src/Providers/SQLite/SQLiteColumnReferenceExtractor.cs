/*
 * Collects the columns a SQLite parse tree mentions by walking every rule node depth-first and
 * recognizing nodes by their generated class names. Result-column nodes become references built
 * from their direct children, possibly with a table and an alias, while bare column-name nodes
 * become unqualified references. Both kinds are de-duplicated as they are added, and every
 * identifier passes through GetCleanIdentifier, which strips SQLite quoting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;

namespace SqlParser.Providers.SQLite
{
    /// <summary>
    /// Extracts column references from SQLite parse trees using ANTLR node traversal.
    /// </summary>
    internal static class SQLiteColumnReferenceExtractor
    {
        /// <summary>
        /// Extracts column references from a parse tree using ANTLR node traversal.
        /// </summary>
        public static IReadOnlyList<ColumnReference> ExtractColumnReferences(object context)
        {
            // Anything that is not a rule node, including null, gives an empty result rather than
            // an exception.
            if (context is not ParserRuleContext parserContext)
                return Array.Empty<ColumnReference>();

            var columns = new List<ColumnReference>();

            // Walk the tree and find column-related nodes
            WalkTreeForColumns(parserContext, columns);

            return columns;
        }

        /// <summary>
        /// Pre-order recursion: a node is handled before its children, so entries appear in the
        /// order their nodes occur in the tree.
        /// </summary>
        private static void WalkTreeForColumns(ParserRuleContext context, List<ColumnReference> columns)
        {
            // Matching is by runtime class name, so renaming a grammar rule stops these cases from
            // firing without any compile error.
            string? nodeType = context.GetType().Name;

            switch (nodeType)
            {
                case "Result_columnContext":
                    {
                        var column = ExtractResultColumn(context);
                        // A result column is skipped when an entry with the same name and the same
                        // table name already exists. Children are still walked afterwards, so if a
                        // Column_nameContext is a direct child here, the descent also adds an
                        // unqualified entry for it unless one exists. For o.id that leaves both
                        // {id, table o} and {id}.
                        if (column != null && !columns.Any(c => c.Name == column.Name && c.Table?.Name == column.Table?.Name))
                        {
                            columns.Add(column);
                        }
                        break;
                    }
                case "Column_nameContext":
                    {
                        // Look for standalone column names that might not have table prefixes
                        string? columnName = GetCleanIdentifier(context.GetText());
                        // This duplicate test only looks at unqualified entries, so a qualified
                        // entry with the same name does not block it.
                        if (!string.IsNullOrEmpty(columnName) &&
                            !columns.Any(c => c.Name == columnName && c.Table == null))
                        {
                            columns.Add(new ColumnReference { Name = columnName });
                        }
                        break;
                    }
            }

            // Recursively walk children
            for (int i = 0; i < context.ChildCount; i++)
            {
                if (context.GetChild(i) is ParserRuleContext childContext)
                {
                    WalkTreeForColumns(childContext, columns);
                }
            }
        }

        /// <summary>
        /// Looks only at direct children; a later child of the same kind overwrites an earlier one.
        /// </summary>
        private static ColumnReference? ExtractResultColumn(ParserRuleContext context)
        {
            string? tableName = null;
            string? columnName = null;
            string? alias = null;

            for (int i = 0; i < context.ChildCount; i++)
            {
                var child = context.GetChild(i);
                string? childType = child.GetType().Name;

                if (childType == "Table_nameContext")
                {
                    tableName = GetCleanIdentifier(child.GetText());
                }
                else if (childType == "Column_nameContext")
                {
                    columnName = GetCleanIdentifier(child.GetText());
                }
                else if (childType == "Column_aliasContext")
                {
                    alias = GetCleanIdentifier(child.GetText());
                }
                else if (child is ITerminalNode terminal && terminal.GetText() == "*")
                {
                    // SELECT * or SELECT table.*
                    columnName = "*";
                }
            }

            // The qualified star must be tested before the bare star, or table.* would lose its
            // table.
            if (columnName == "*" && !string.IsNullOrEmpty(tableName))
            {
                return new ColumnReference
                {
                    Name = "*",
                    Table = new TableReference { Name = tableName }
                };
            }

            if (columnName == "*")
            {
                return new ColumnReference { Name = "*" };
            }

            // With no column name but an alias, the alias stands in as the name; with neither,
            // null tells the caller to add nothing.
            if (string.IsNullOrEmpty(columnName))
            {
                if (!string.IsNullOrEmpty(alias))
                {
                    return new ColumnReference { Name = alias, Alias = alias };
                }
                return null;
            }

            return new ColumnReference
            {
                Name = columnName,
                Table = string.IsNullOrEmpty(tableName) ? null : new TableReference { Name = tableName },
                Alias = alias
            };
        }

        /// <summary>
        /// Null or empty input is returned unchanged. Only a matching pair of outer quotes is
        /// stripped, and doubled inner quotes are collapsed: "a""b" gives a"b and [x]]y] gives x]y.
        /// A lone quote character or mismatched ends leave the trimmed text as it is.
        /// </summary>
        private static string? GetCleanIdentifier(string? identifier)
        {
            if (string.IsNullOrEmpty(identifier))
                return identifier;

            var trimmed = identifier.Trim();

            // Remove quotes if present
            if (trimmed.Length >= 2)
            {
                if (trimmed.StartsWith('"') && trimmed.EndsWith('"'))
                {
                    return trimmed[1..^1].Replace("\"\"", "\"");
                }
                if (trimmed.StartsWith('`') && trimmed.EndsWith('`'))
                {
                    return trimmed[1..^1].Replace("``", "`");
                }
                if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
                {
                    return trimmed[1..^1].Replace("]]", "]");
                }
            }

            return trimmed;
        }
    }
}
