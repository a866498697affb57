/*
 * Builds the completion context for a cursor position in PostgreSQL text, as SQLiteContextVisitor
 * does for SQLite: statement type, clause and table qualifier from PostgreSQLTextAnalyzer, tables
 * from PostgreSQLTableReferenceExtractor, and the columns named in the statement around the cursor
 * (target-list aliases and column references) from the tree. With no tree, or no node at the
 * cursor, the text analysis alone fills the context.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;
using SqlParser.Core;

namespace SqlParser.Providers.PostgreSQL;

internal sealed class PostgreSQLContextVisitor(int position, string sql) : ContextVisitorBase(position, sql)
{
    protected override bool IsQuotedIdentifierChar(char c) => c == '"';

    protected override string? DetectTableQualifierFromPosition(string sql, int position)
        => PostgreSQLTextAnalyzer.Instance.DetectTableQualifier(sql, position);

    public override ParserContext Visit(IParseTree? tree)
    {
        var statementType = PostgreSQLTextAnalyzer.Instance.DetectStatementType(Sql, Position);
        var clause = PostgreSQLTextAnalyzer.Instance.DetectClause(Sql, Position);
        var qualifier = DetectTableQualifierFromPosition(Sql, Position);

        if (tree is not ParserRuleContext root)
        {
            return new ParserContext
            {
                Position = Position,
                StatementType = statementType,
                CurrentClause = clause,
                TableQualifier = qualifier
            };
        }

        var tables = PostgreSQLTableReferenceExtractor.ExtractTableReferences(root);
        var node = FindNodeAtPosition(tree, Position);
        var statement = node != null ? FindAncestorStatement(node) : null;

        return new ParserContext
        {
            Position = Position,
            StatementType = statementType,
            CurrentClause = clause,
            AvailableTables = tables,
            AvailableColumns = statement != null ? ExtractColumns(statement) : Array.Empty<ColumnReference>(),
            ExpectedTokens = node != null ? GetExpectedTokensAtPosition(node) : Array.Empty<string>(),
            PartialToken = node != null ? ExtractPartialToken(node) : null,
            IsInSubquery = node != null && DetectSubquery(node),
            SubqueryDepth = node != null ? CalculateSubqueryDepth(node) : 0,
            TableQualifier = qualifier
        };
    }

    private static ParserRuleContext? FindAncestorStatement(IParseTree node)
    {
        for (var current = node; current != null; current = current.Parent)
        {
            if (current is ParserRuleContext context &&
                context.GetType().Name is "Simple_selectContext" or "InsertstmtContext" or "UpdatestmtContext" or "DeletestmtContext")
                return context;
        }
        return null;
    }

    private static IReadOnlyList<ColumnReference> ExtractColumns(ParserRuleContext statement)
    {
        var columns = new List<ColumnReference>();
        Walk(statement, columns);
        return columns;
    }

    private static void Walk(ParserRuleContext context, List<ColumnReference> columns)
    {
        switch (context.GetType().Name)
        {
            case "ColumnrefContext":
            {
                var parts = context.GetText().Split('.').Select(p => p.Trim('"')).ToArray();
                var column = new ColumnReference
                {
                    Name = parts[^1],
                    Table = parts.Length > 1 ? new TableReference { Name = parts[^2] } : null
                };
                if (column.Name != "*" && !columns.Any(c => c.Name == column.Name && c.Table?.Name == column.Table?.Name))
                    columns.Add(column);
                return;
            }
            case "Target_elContext" when context.ChildCount > 1:
            {
                var alias = context.GetChild(context.ChildCount - 1).GetText().Trim('"');
                if (!columns.Any(c => c.Name == alias && c.Table == null))
                    columns.Add(new ColumnReference { Name = alias, Alias = alias });
                break;
            }
        }

        for (var i = 0; i < context.ChildCount; i++)
        {
            if (context.GetChild(i) is ParserRuleContext child)
                Walk(child, columns);
        }
    }
}
