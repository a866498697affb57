/*
 * Builds the completion context for a cursor position in SQLite text by combining the parse tree
 * with plain-text analysis. Visit asks SQLiteTextAnalyzer for the statement type, clause and table
 * qualifier, SQLiteTableReferenceExtractor for tables, and SQLiteColumnReferenceExtractor for the
 * columns of the statement around the cursor node. Subquery state comes from a text scan and then
 * a walk up the tree, while depth comes from text alone. With no tree, or no node at the cursor,
 * it still returns a context holding what text analysis alone can supply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;
using SqlParser.Core;

namespace SqlParser.Providers.SQLite
{
    /// <summary>
    /// Custom visitor for SQLite IntelliSense context extraction.
    /// </summary>
    internal class SQLiteContextVisitor : ContextVisitorBase
    {
        /// <summary>
        /// Position and Sql are kept by the base class and read by every step of Visit; position is
        /// a character offset into sql.
        /// </summary>
        public SQLiteContextVisitor(int position, string sql) : base(position, sql)
        {
        }

        /// <summary>
        /// Tells the base class which characters delimit quoted identifiers in SQLite: double
        /// quotes, square brackets and backticks.
        /// </summary>
        protected override bool IsQuotedIdentifierChar(char c)
        {
            return c == '"' || c == '[' || c == ']' || c == '`';
        }

        /// <summary>
        /// Override to detect table qualifier using SQLite-specific text analysis.
        /// </summary>
        protected override string? DetectTableQualifierFromPosition(string sql, int position)
        {
            // Delegates to the shared text analyzer, so the qualifier is found from raw text even
            // when the tree is incomplete.
            return SQLiteTextAnalyzer.Instance.DetectTableQualifier(sql, position);
        }

        /// <summary>
        /// Returns a fully populated context only when both a tree and a node at the cursor exist;
        /// other paths leave columns, expected tokens and partial token empty or at their defaults.
        /// </summary>
        public override ParserContext Visit(IParseTree? tree)
        {
            // Handle null tree - return basic context from text analysis
            if (tree is null)
            {
                // Without a tree, only statement type and clause are filled; tables, columns and
                // qualifier stay unset.
                var statementType = SQLiteTextAnalyzer.Instance.DetectStatementType(Sql, Position);
                var clause = SQLiteTextAnalyzer.Instance.DetectClause(Sql, Position);
                return new ParserContext
                {
                    Position = Position,
                    StatementType = statementType,
                    CurrentClause = clause
                };
            }

            // Find the node at the cursor position
            var nodeAtPosition = FindNodeAtPosition(tree, Position);

            // Extract tables from context
            IReadOnlyList<TableReference> availableTables;
            // Table extraction runs on the whole tree, not on the cursor's statement, so tables
            // from any statement in the text are offered.
            if (tree is ParserRuleContext parserRuleContext)
            {
                availableTables = SQLiteTableReferenceExtractor.ExtractTableReferences(parserRuleContext);
            }
            else
            {
                availableTables = Array.Empty<TableReference>();
            }

            // Determine statement type
            var stmtType = SQLiteTextAnalyzer.Instance.DetectStatementType(Sql, Position);

            // Determine current clause
            var currentClause = SQLiteTextAnalyzer.Instance.DetectClause(Sql, Position);

            // Detect subquery context
            bool isInSubquery = DetectSubqueryFromText(Sql, Position);
            // The text check runs first; the tree walk runs only when the text check said no and a
            // node exists.
            if (!isInSubquery && nodeAtPosition != null)
            {
                isInSubquery = DetectSubquerySQLite(nodeAtPosition);
            }
            // Depth is taken from text regardless of which check set isInSubquery.
            int subqueryDepth = CalculateSubqueryDepthFromText(Sql, Position);

            // If no node at position, still return basic context
            if (nodeAtPosition is null)
            {
                // Without a node at the cursor, tables and qualifier are still returned, but
                // columns and expected tokens are empty.
                return new ParserContext
                {
                    Position = Position,
                    StatementType = stmtType,
                    CurrentClause = currentClause,
                    AvailableTables = availableTables,
                    AvailableColumns = Array.Empty<ColumnReference>(),
                    ExpectedTokens = Array.Empty<string>(),
                    TableQualifier = DetectTableQualifierFromPosition(Sql, Position),
                    IsInSubquery = isInSubquery,
                    SubqueryDepth = subqueryDepth
                };
            }

            // Find the statement that contains this position
            var statementNode = FindAncestorStatement(nodeAtPosition);

            IReadOnlyList<ColumnReference> availableColumns;
            // Columns are limited to the nearest statement-level ancestor, so other statements in
            // the same text contribute none.
            if (statementNode != null)
            {
                availableColumns = SQLiteColumnReferenceExtractor.ExtractColumnReferences(statementNode);
            }
            else
            {
                availableColumns = Array.Empty<ColumnReference>();
            }

            // Get expected tokens at this position
            var expectedTokens = GetExpectedTokensAtPosition(nodeAtPosition);

            // Extract partial token for filtering
            var partialToken = ExtractPartialToken(nodeAtPosition);

            // Detect table qualifier (e.g., "Orders." in "Orders.||")
            var tableQualifier = DetectTableQualifierFromPosition(Sql, Position);

            return new ParserContext
            {
                Position = Position,
                StatementType = stmtType,
                CurrentClause = currentClause,
                AvailableTables = availableTables,
                AvailableColumns = availableColumns,
                ExpectedTokens = expectedTokens,
                PartialToken = partialToken,
                IsInSubquery = isInSubquery,
                SubqueryDepth = subqueryDepth,
                TableQualifier = tableQualifier
            };
        }

        /// <summary>
        /// Detects if the position is within a subquery using SQLite grammar.
        /// </summary>
        private static bool DetectSubquerySQLite(IParseTree node)
        {
            // Walks from the node up to the root through Parent. It returns true at the first rule
            // whose name contains subquery, or once a second select rule has been passed.
            var current = node;
            int selectDepth = 0;
            while (current != null)
            {
                if (current is ParserRuleContext context)
                {
                    string? nodeType = context.GetType().Name;
                    if (nodeType != "Table_or_subqueryContext" &&
                        nodeType.Contains("subquery", System.StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }

                    // Check for table_or_subquery which contains subqueries
                    if (nodeType == "Table_or_subqueryContext" && HasSelectChild(context))
                    {
                        return true;
                    }

                    if (nodeType == "Select_stmtContext" || nodeType == "Select_coreContext")
                    {
                        selectDepth++;
                        // A select that's not at depth 0 (not the root) might be a subquery
                        if (selectDepth > 1) return true;
                    }
                }
                current = current.Parent;
            }
            return false;
        }

        /// <summary>
        /// Only direct children are checked; a select nested deeper under the node does not count.
        /// </summary>
        private static bool HasSelectChild(ParserRuleContext ctx)
        {
            for (int i = 0; i < ctx.ChildCount; i++)
            {
                string? childType = ctx.GetChild(i).GetType().Name;
                if (childType == "Select_stmtContext" || childType == "Select_coreContext")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Detects subquery context from raw text when parser fails.
        /// </summary>
        private static bool DetectSubqueryFromText(string sql, int position)
        {
            // Position 0 or empty text means nothing precedes the cursor, so there can be no
            // enclosing subquery.
            if (string.IsNullOrEmpty(sql) || position <= 0) return false;

            // Math.Min keeps a position past the end from throwing, and uppercasing makes the
            // keyword match case-insensitive.
            string beforeCursor = sql.Substring(0, Math.Min(position, sql.Length)).ToUpperInvariant();

            // Count parentheses and check for SELECT keywords
            int openParenCount = 0;
            int selectCount = 0;

            for (int i = 0; i < beforeCursor.Length; i++)
            {
                if (beforeCursor[i] == '(')
                    openParenCount++;
                else if (beforeCursor[i] == ')')
                    openParenCount--;

                // Check for SELECT keyword
                if (i + 6 <= beforeCursor.Length &&
                    beforeCursor.Substring(i, 6) == "SELECT")
                {
                    // Make sure it's a whole word
                    if ((i == 0 || !char.IsLetterOrDigit(beforeCursor[i - 1])) &&
                        (i + 6 >= beforeCursor.Length || !char.IsLetterOrDigit(beforeCursor[i + 6])))
                    {
                        selectCount++;
                    }
                }
            }

            // If there are more SELECTs than expected for a simple query, might be in subquery
            return selectCount > 1 && openParenCount > 0;
        }

        /// <summary>
        /// Calculates the nesting depth of subqueries by counting unmatched parentheses following a SELECT.
        /// </summary>
        private static int CalculateSubqueryDepthFromText(string sql, int position)
        {
            // Same guard as the text subquery check: no text before the cursor means depth 0.
            if (string.IsNullOrEmpty(sql) || position <= 0) return 0;

            string beforeCursor = sql.Substring(0, Math.Min(position, sql.Length)).ToUpperInvariant();

            int depth = 0;
            var selectDepths = new Stack<int>();
            for (int i = 0; i < beforeCursor.Length; i++)
            {
                if (beforeCursor[i] == '(')
                {
                    // Every parenthesis raises depth, but only one that opens a SELECT is
                    // recorded. For SELECT * FROM (SELECT * FROM (SELECT the two openings reach
                    // depths 1 and 2, so 2 is returned. In F((SELECT only the inner opening, at
                    // depth 2, is followed by SELECT, which also gives 2.
                    depth++;
                    // Check if this is a subquery (followed by SELECT, possibly with whitespace)
                    if (beforeCursor.Substring(i + 1).TrimStart().StartsWith("SELECT"))
                    {
                        selectDepths.Push(depth);
                    }
                }
                else if (beforeCursor[i] == ')')
                {
                    if (selectDepths.Count > 0 && selectDepths.Peek() == depth)
                        selectDepths.Pop();
                    depth--;
                }
            }

            // The depth of the innermost SELECT still open at the cursor is returned.
            return selectDepths.Count > 0 ? selectDepths.Peek() : 0;
        }

        /// <summary>
        /// Finds the ancestor statement node of the given node.
        /// </summary>
        private static ParserRuleContext? FindAncestorStatement(IParseTree node)
        {
            // Starts at the node itself, so a statement node at the cursor is its own result. The
            // nearest match wins, so a select core is chosen before its enclosing select
            // statement.
            var current = node;
            while (current is not null)
            {
                if (current is ParserRuleContext context)
                {
                    string nodeType = context.GetType().Name;
                    if (nodeType.EndsWith("_stmtContext", System.StringComparison.Ordinal) ||
                        nodeType == "Select_coreContext" ||
                        nodeType == "Select_stmtContext" ||
                        nodeType == "Sql_stmtContext")
                    {
                        return context;
                    }
                }
                current = current.Parent;
            }
            // Null when no ancestor matches; Visit then uses an empty column list.
            return null;
        }
    }
}
