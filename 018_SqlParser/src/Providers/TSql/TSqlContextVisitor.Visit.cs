/*
 * Turns a parse tree and a cursor offset into a ParserContext describing what auto-complete may
 * offer at that point. Visit takes one of three paths: with no tree it relies only on text-based
 * detectors; with a tree but no node at the cursor it takes tables, variables and statement
 * columns from the tree and the clause from the text; otherwise the clause comes from the nearest
 * clause ancestor and the columns from the nearest statement ancestor. Statement type, trigger
 * context, EXECUTE context and function-call context always come from the raw SQL and the position
 * held by the base class. Trigger pseudo-tables are appended after the tables read from the tree.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace SqlParser.Providers.TSql;

/// <summary>
/// Visitor for traversing ANTLR parse tree and extracting SQL context information.
/// This is the main visitor that navigates the parse tree and collects all relevant
/// context information (tables, columns, variables, etc.) needed for auto-complete.
/// </summary>
[SuppressMessage("Design", "CA1062:Validate arguments of public methods",
    Justification = "ANTLR contexts can be null during parsing, and methods validate parameters appropriately")]
internal class TSqlContextVisitor : Core.ContextVisitorBase
{
    private static readonly bool _enableLogging = Environment.GetEnvironmentVariable("DEBUG_SQL_VISITOR") == "1";

    /// <summary>
    /// The position and SQL are handed to the base class, which exposes them as Position and Sql
    /// for every detector call in Visit.
    /// </summary>
    public TSqlContextVisitor(int position, string sql)
        : base(position, sql)
    {
    }

    [Conditional("DEBUG")]
    private static void Log(string message)
    {
        _ = message;
        _ = _enableLogging;
    }

    /// <summary>
    /// Main visitor method that traverses the parse tree and extracts context information
    /// </summary>
    public override ParserContext Visit(IParseTree? tree)
    {
        // Handle null tree with string-based detection (fallback when parser failed)
        if (tree == null)
        {
            // Fallback: String-based detection when parser failed completely
            var fallbackStatementType = TSqlTextBasedStatementDetector.Detect(Sql, Position);

            // Fallback: String-based clause detection when tree is null
            var currentClause = TSqlClauseDetector.Instance.DetectFromText(Sql, Position);

            // Detect EXECUTE context for SQL templates
            var executeContext = TSqlExecuteContextExtractor.Extract(Sql, Position, fallbackStatementType);

            // With no tree, AvailableTables holds only the trigger pseudo-tables, and only when
            // the cursor is inside a trigger body; columns and variables are not set on this path.
            TriggerContext? fallbackTriggerContext = TSqlTriggerContextExtractor.Extract(Sql, Position);
            IReadOnlyList<TableReference> availableTables = GetTriggerPseudoTables(fallbackTriggerContext);

            // The function-call detector takes the clause detected just above, so clause detection
            // has to come first.
            var functionCallContext = TSqlFunctionCallContextExtractor.Extract(Sql, Position, currentClause);

            // TableQualifier is not detected in fallback (no parser)
            return new ParserContext
            {
                Position = Position,
                StatementType = fallbackStatementType,
                CurrentClause = currentClause,
                ExecuteContext = executeContext,
                FunctionCallContext = functionCallContext,
                TriggerContext = fallbackTriggerContext,
                AvailableTables = availableTables
            };
        }

        // Find the node at the given position
        var nodeAtPosition = FindNodeAtPosition(tree, Position);

        // Extract context information
        IReadOnlyList<TableReference> tables;
        IReadOnlyList<VariableReference> variables;

        // Tables and variables are read starting from the root rule context, not from the
        // statement at the cursor.
        if (tree is ParserRuleContext prc)
        {
            // Only variables receive the position, which lets nested IF/WHILE blocks be scoped to
            // the cursor.
            tables = TSqlLanguageParserHelper.ExtractTableReferences(prc);
            // Pass position to ExtractVariableReferences so it can detect and handle
            // nested statements (IF/WHILE blocks) correctly
            variables = TSqlLanguageParserHelper.ExtractVariableReferences(prc, Position);

            // Detailed logging for tables
            foreach (var tbl in tables)
            {
                Log($"[TSqlContextVisitor.Visit] Table: Name={tbl.Name}, Schema={tbl.Schema ?? "null"}, Database={tbl.Database ?? "null"}");
            }

            // Detailed logging for variables
            foreach (var varRef in variables)
            {
                Log($"[TSqlContextVisitor.Visit] Variable: Name={varRef.Name}, TableType={varRef.DataType ?? "null"}");
            }
        }
        else
        {
            // A root that is not a rule context yields no tables or variables from the tree,
            // though trigger pseudo-tables may still be added below.
            tables = Array.Empty<TableReference>();
            variables = Array.Empty<VariableReference>();
        }

        // Check if @ was detected in the input (for filtering system variables)
        var isAfterAtSign = DetectIsAfterAtSign();

        // Detect statement type from text
        var statementType = TSqlTextBasedStatementDetector.Detect(Sql, Position);

        // Extract trigger context for virtual table handling
        TriggerContext? triggerContext = TSqlTriggerContextExtractor.Extract(Sql, Position);

        // Add virtual trigger tables (inserted/deleted) to available tables
        // These are added AFTER extracting physical tables from parse tree
        // This ensures they are available for both table and column completion
        tables = AddTriggerPseudoTables(tables, triggerContext);

        // Find the statement in the tree (for column extraction)
        ParserRuleContext? statementNode = null;
        // The statement is searched from the root without regard to the cursor; it is the column
        // source when no node is found at the cursor, and the fallback when the cursor node has no
        // statement ancestor.
        if (tree is ParserRuleContext rootContext)
        {
            statementNode = FindStatementInTree(rootContext);
        }

        // No node at the cursor: the clause then comes from the text, columns still come from the
        // tree statement, and ExpectedTokens is left empty.
        if (nodeAtPosition == null)
        {
            // Fallback to string-based clause detection when node is null
            var noTreeClause = TSqlClauseDetector.Instance.DetectFromText(Sql, Position);

            // Still extract columns from the whole statement using TREE
            var noTreeColumns = statementNode != null
                ? TSqlLanguageParserHelper.ExtractColumnReferences(statementNode)
                : Array.Empty<ColumnReference>();

            // Detect table qualifier from position (string-based)
            var noTreeTableQualifier = DetectTableQualifierFromPosition(Sql, Position);

            // Detect EXECUTE context for SQL templates
            var executeContextNoTree = TSqlExecuteContextExtractor.Extract(Sql, Position, statementType);

            // Uses the text-detected clause from this branch, not one from the tree.
            var functionCallContextNoTree = TSqlFunctionCallContextExtractor.Extract(Sql, Position, noTreeClause);

            // This result carries no PartialToken or subquery data, because those are derived from
            // the cursor node.
            return new ParserContext
            {
                Position = Position,
                StatementType = statementType,
                CurrentClause = noTreeClause,
                AvailableTables = tables,
                AvailableColumns = noTreeColumns,
                AvailableVariables = variables,
                ExpectedTokens = Array.Empty<string>(),
                TableQualifier = noTreeTableQualifier,
                IsAfterAtSign = isAfterAtSign,
                ExecuteContext = executeContextNoTree,
                FunctionCallContext = functionCallContextNoTree,
                TriggerContext = triggerContext
            };
        }

        // Find the surrounding context
        var contextStatement = FindAncestorStatement(nodeAtPosition);
        // Falling back to the whole-tree statement keeps column completion available when no
        // statement-shaped ancestor encloses the cursor node.
        if (contextStatement == null)
        {
            // Fall back to the statement we found earlier
            contextStatement = statementNode;
        }

        // The tree clause is used only when some ancestor matched; GetCurrentClause still receives
        // Position to refine it within that clause.
        var contextClause = FindAncestorClause(nodeAtPosition);

        // Get current clause
        SqlClause? currentClause2;
        if (contextClause != null)
        {
            // Parse tree gives us context - use it!
            currentClause2 = TSqlLanguageParserHelper.GetCurrentClause(contextClause, Position);
        }
        else
        {
            // Parse tree incomplete/broken - fallback to string-based detection
            currentClause2 = TSqlClauseDetector.Instance.DetectFromText(Sql, Position);
        }

        // Extract columns from the surrounding statement
        var columns2 = contextStatement != null
            ? TSqlLanguageParserHelper.ExtractColumnReferences(contextStatement)
            : Array.Empty<ColumnReference>();

        // Get expected tokens
        var expectedTokens2 = GetExpectedTokensAtPosition(nodeAtPosition);

        // Detect partial identifier being typed (includes @ prefix for variables)
        var partialToken = ExtractPartialToken(nodeAtPosition);

        // Detect EXECUTE context for stored procedure completion (including ALTER PROC/PROCEDURE)
        var executeContext2 = TSqlExecuteContextExtractor.Extract(Sql, Position, statementType);

        // Receives the clause chosen just above, whether it came from the tree or from the text.
        var functionCallContext2 = TSqlFunctionCallContextExtractor.Extract(Sql, Position, currentClause2);

        // TableQualifier is taken from the text around the cursor on this path too, so it does not
        // depend on the shape of the tree.
        return new ParserContext
        {
            Position = Position,
            StatementType = statementType,
            CurrentClause = currentClause2,
            AvailableTables = tables,
            AvailableColumns = columns2,
            AvailableVariables = variables,
            ExpectedTokens = expectedTokens2,
            PartialToken = partialToken,
            IsInSubquery = DetectSubquery(nodeAtPosition),
            SubqueryDepth = CalculateSubqueryDepth(nodeAtPosition),
            TableQualifier = DetectTableQualifierFromPosition(Sql, Position),
            IsAfterAtSign = isAfterAtSign,
            ExecuteContext = executeContext2,
            FunctionCallContext = functionCallContext2,
            TriggerContext = triggerContext
        };
    }

    /// <summary>
    /// Adds trigger pseudo-tables (inserted/deleted) to available tables if in trigger scope
    /// </summary>
    private static IReadOnlyList<TableReference> AddTriggerPseudoTables(
        IReadOnlyList<TableReference> existingTables,
        TriggerContext? triggerContext)
    {
        // Outside a trigger body the same list instance is returned unchanged, with no copy made.
        if (triggerContext == null || !triggerContext.IsInTriggerBody)
        {
            return existingTables;
        }

        var triggerTables = GetTriggerPseudoTables(triggerContext);
        if (triggerTables.Count == 0)
        {
            return existingTables;
        }

        // Combine existing tables with trigger pseudo-tables
        var combined = new List<TableReference>(existingTables);
        // The order is tree tables first, then inserted, then deleted.
        combined.AddRange(triggerTables);

        return combined;
    }

    /// <summary>
    /// Gets the virtual trigger pseudo-tables (inserted/deleted) for trigger body analysis.
    /// Used by Visit() both with and without a parse tree.
    /// </summary>
    private static IReadOnlyList<TableReference> GetTriggerPseudoTables(TriggerContext? triggerContext)
    {
        // Null context, or a cursor outside the trigger body, gives an empty list.
        if (triggerContext == null || !triggerContext.IsInTriggerBody)
        {
            return Array.Empty<TableReference>();
        }

        var triggerTables = new List<TableReference>();

        // Each factory may return null, and that pseudo-table is then left out, so the list can
        // hold zero, one or two entries.
        var insertedTable = TSqlTriggerContextExtractor.CreateInsertedTableReference(triggerContext);
        if (insertedTable != null)
        {
            triggerTables.Add(insertedTable);
        }

        var deletedTable = TSqlTriggerContextExtractor.CreateDeletedTableReference(triggerContext);
        if (deletedTable != null)
        {
            triggerTables.Add(deletedTable);
        }

        return triggerTables;
    }

    [SuppressMessage("Performance", "CA1822:Mark members as static",
        Justification = "Debug logging method that uses non-static helper methods")]
    [Conditional("DEBUG")]
    private void LogTreeStructure(IParseTree tree, int indent)
    {
        _ = tree;
        _ = indent;

        if (!_enableLogging)
        {
            return;
        }

        // Logging logic kept for maintenance/debugging
        var prefix = new string(' ', indent * 2);
        if (tree is ITerminalNode terminal)
        {
            var symbol = terminal.Symbol;
            _ = symbol; // Suppress unused variable warning
        }
        else if (tree is ParserRuleContext informationContext)
        {
            var start = informationContext.Start?.StartIndex;
            var stop = informationContext.Stop?.StopIndex;
            _ = prefix; // Suppress unused variable warning
            _ = start;
            _ = stop;

            if (indent < 3) // Limit depth to avoid spam
            {
                for (var i = 0; i < informationContext.ChildCount; i++)
                {
                }
            }
            else
            {
                _ = informationContext.ChildCount; // Suppress unused variable warning
            }
        }
    }

    /// <summary>
    /// Finds the ancestor statement context
    /// </summary>
    private ParserRuleContext? FindAncestorStatement(IParseTree node)
    {
        // The walk starts at the node itself and climbs Parent links, so the nearest enclosing
        // match wins; with the cursor inside a subquery in a WHERE clause, the inner query's
        // context is returned, not the outer statement.
        var current = node;
        while (current != null)
        {
            if (current is ParserRuleContext context)
            {
                // Names are compared ordinally and exactly, except for the suffix test, which
                // admits every generated *_statementContext rule.
                var typeName = context.GetType().Name;
                // Match T-SQL-specific statement contexts including Dml_clause
                // for INSERT/UPDATE/DELETE/MERGE and query specifications/expressions
                if (typeName.EndsWith("_statementContext", StringComparison.Ordinal) ||
                    typeName == "Dml_clauseContext" ||
                    typeName == "Query_specificationContext" ||
                    typeName == "Query_expressionContext" ||
                    typeName == "Select_statementContext" ||
                    typeName == "Select_statement_standaloneContext")
                {
                    return context;
                }
            }
            // Terminal nodes are stepped over; the climb ends past the root, whose Parent is null,
            // and then returns null.
            current = current.Parent;
        }
        return null;
    }

    /// <summary>
    /// Finds the ancestor clause context (FROM, WHERE, SELECT, etc.)
    /// </summary>
    private ParserRuleContext? FindAncestorClause(IParseTree node)
    {
        var current = node;
        while (current != null)
        {
            if (current is ParserRuleContext context)
            {
                var typeName = context.GetType().Name;
                // Any type name containing "clause" counts, case-insensitively, so
                // Dml_clauseContext also qualifies and is returned when no narrower clause lies
                // between it and the cursor.
                if (typeName.Contains("clause", StringComparison.OrdinalIgnoreCase) ||
                    typeName.Contains("select_list", StringComparison.OrdinalIgnoreCase) ||
                    typeName.Contains("from_clause", StringComparison.OrdinalIgnoreCase) ||
                    typeName.Contains("where", StringComparison.OrdinalIgnoreCase) ||
                    typeName.Contains("group_by", StringComparison.OrdinalIgnoreCase) ||
                    typeName.Contains("order_by", StringComparison.OrdinalIgnoreCase) ||
                    typeName.Contains("having", StringComparison.OrdinalIgnoreCase))
                {
                    return context;
                }
            }
            current = current.Parent;
        }
        return null;
    }

    /// <summary>
    /// Finds the SQL statement in a parse tree
    /// </summary>
    private ParserRuleContext? FindStatementInTree(ParserRuleContext context)
    {
        // Check if this context is a statement
        if (IsStatementContext(context.GetType().Name))
        {
            // A statement at this node is returned at once, without descending, so each branch
            // offers its outermost statement as its candidate.
            return context;
        }

        // Recursively search children to find most specific statement
        ParserRuleContext? mostSpecificStatement = null;

        for (var i = 0; i < context.ChildCount; i++)
        {
            if (context.GetChild(i) is ParserRuleContext child)
            {
                var childStatement = FindStatementInTree(child);
                if (childStatement != null)
                {
                    // Prefer the deepest/most specific statement
                    if (mostSpecificStatement == null || IsMoreSpecific(childStatement, mostSpecificStatement))
                    {
                        // Only strictly greater depth replaces the current pick, so among equally
                        // deep candidates the leftmost child wins.
                        mostSpecificStatement = childStatement;
                    }
                }
            }
        }

        if (mostSpecificStatement != null)
        {
            return mostSpecificStatement;
        }

        // Fallback: If no specific statement context found, check if this node itself
        // represents a statement by checking its text
        if (TSqlStatementTypeDetector.FindStatementKeyword(context) != null)
        {
            // The keyword check runs only when no descendant matched by type name, so it picks the
            // deepest node whose text carries a statement keyword.
            return context;
        }

        return null;
    }

    /// <summary>
    /// Uses the same set of names as FindAncestorStatement, applied here during the downward
    /// search.
    /// </summary>
    private static bool IsStatementContext(string typeName)
    {
        return typeName == "Query_specificationContext" ||
               typeName == "Query_expressionContext" ||
               typeName == "Select_statementContext" ||
               typeName == "Select_statement_standaloneContext" ||
               typeName == "Dml_clauseContext" ||
               typeName.EndsWith("_statementContext");
    }

    private static bool IsMoreSpecific(ParserRuleContext context1, ParserRuleContext context2)
    {
        // Prefer contexts with greater depth (more nested = more specific)
        var depth1 = GetDepth(context1);
        var depth2 = GetDepth(context2);
        // Equal depths return false, leaving the earlier candidate in place.
        return depth1 > depth2;
    }

    /// <summary>
    /// Detects whether @ was typed by examining the input text
    /// </summary>
    /// <returns>True if the cursor is positioned after an @ character (indicating system variable context)</returns>
    private bool DetectIsAfterAtSign()
    {
        // Safety check: if SQL is empty or position is 0, @ was not typed
        if (string.IsNullOrEmpty(Sql) || Position <= 0)
        {
            return false;
        }

        // Look backwards from the cursor position to find if there's an @ character
        // The @ should be immediately before the cursor position or before any partial identifier
        var checkPos = Math.Min(Position, Sql.Length) - 1;

        // Skip any word characters (partial identifier being typed)
        while (checkPos >= 0 && (char.IsLetterOrDigit(Sql[checkPos]) || Sql[checkPos] == '_'))
        {
            // Letters, digits and underscores are skipped, so a partly typed name still counts;
            // the scan starts just before the cursor, clamped to the text length. For "SELECT @us"
            // with Position 10 it steps back over "s" and "u" and stops on "@" at index 7.
            checkPos--;
        }

        // Check if we found an @ character
        if (checkPos >= 0 && Sql[checkPos] == '@')
        {
            // Check if it's @@ (system variable) vs just @
            // If there's another @ before, it's a system variable context
            if (checkPos > 0 && Sql[checkPos - 1] == '@')
            {
                // For "SELECT @@ver" the scan stops on the second "@" and finds another one before
                // it, so a double-at prefix reports false.
                return false; // This is @@SYSTEMVAR context, not just @
            }
            return true;
        }

        // Any other character before the cursor, such as the space in "SELECT a ", ends the scan
        // without finding "@".
        return false;
    }
}
