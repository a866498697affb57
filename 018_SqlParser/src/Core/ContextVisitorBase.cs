/*
 * Shared base of the dialect context visitors. It holds the cursor offset and the SQL text, and
 * gives the tree helpers every visitor needs: the deepest node covering the cursor, the identifier
 * being typed there, whether that node sits in a subquery and how deep, and the table qualifier
 * typed before a dot. Visit itself is left to each dialect.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;

namespace SqlParser.Core;

internal abstract class ContextVisitorBase : AbstractParseTreeVisitor<ParserContext>
{
    protected ContextVisitorBase(int position, string sql)
    {
        Position = position;
        Sql = sql ?? string.Empty;
    }

    protected int Position { get; }

    protected string Sql { get; }

    public abstract override ParserContext Visit(IParseTree? tree);

    /// <summary>
    /// Returns the deepest node whose source span contains the position, or touches it from the
    /// left (the cursor right after "Orders" is on "Orders"). Null when the position lies outside
    /// every token, e.g. in trailing whitespace.
    /// </summary>
    protected static IParseTree? FindNodeAtPosition(IParseTree tree, int position)
    {
        if (tree is ITerminalNode terminal)
        {
            var symbol = terminal.Symbol;
            if (symbol == null || symbol.Type == TokenConstants.EOF || symbol.StartIndex < 0)
                return null;
            return symbol.StartIndex <= position && position <= symbol.StopIndex + 1 ? terminal : null;
        }

        if (tree is not ParserRuleContext context || context.Start == null)
            return null;

        var start = context.Start.StartIndex;
        var stop = context.Stop != null && context.Stop.StopIndex >= start ? context.Stop.StopIndex : start - 1;
        if (position < start || position > stop + 1)
            return null;

        // The last child that covers the position wins, so "a.|b" picks the token before the cursor
        // only when nothing starts there.
        IParseTree? found = null;
        for (var i = 0; i < context.ChildCount; i++)
        {
            var childHit = FindNodeAtPosition(context.GetChild(i), position);
            if (childHit != null)
                found = childHit;
        }

        return found ?? (stop >= start ? context : null);
    }

    /// <summary>
    /// Keywords the parse tree requires next. The tree holds only what was typed, so keywords that
    /// may follow come from the dialect keyword suggester; this reports none, which lets the keyword
    /// provider use the suggester.
    /// </summary>
    protected IReadOnlyList<string> GetExpectedTokensAtPosition(IParseTree node)
    {
        _ = node;
        return Array.Empty<string>();
    }

    /// <summary>
    /// The identifier (or @variable) being typed: the text from the start of the word to the
    /// cursor. Null when the cursor does not follow a word character.
    /// </summary>
    protected string? ExtractPartialToken(IParseTree node)
    {
        _ = node;
        var end = Math.Min(Position, Sql.Length);
        var start = end;
        while (start > 0 && (SqlTextAnalyzer.IsIdentifierChar(Sql[start - 1]) || IsQuotedIdentifierChar(Sql[start - 1])))
            start--;
        while (start > 0 && (Sql[start - 1] == '@' || Sql[start - 1] == '#'))
            start--;

        return start < end ? Sql[start..end] : null;
    }

    /// <summary>True when the node has more than one query above it, i.e. it is inside a nested query.</summary>
    protected bool DetectSubquery(IParseTree node) => CalculateSubqueryDepth(node) > 0;

    /// <summary>Number of queries around the node beyond the outermost one.</summary>
    protected int CalculateSubqueryDepth(IParseTree node)
    {
        var queries = 0;
        for (var current = node; current != null; current = current.Parent)
        {
            if (current is ParserRuleContext context && IsQueryContext(context.GetType().Name))
                queries++;
        }
        return Math.Max(0, queries - 1);
    }

    protected virtual string? DetectTableQualifierFromPosition(string sql, int position)
    {
        if (string.IsNullOrEmpty(sql) || position <= 0)
            return null;

        var i = Math.Min(position, sql.Length) - 1;
        while (i >= 0 && SqlTextAnalyzer.IsIdentifierChar(sql[i]))
            i--;
        if (i < 0 || sql[i] != '.')
            return null;

        // Read the dotted name before the dot, quoted parts included ("[dbo].[Orders]." gives
        // "dbo.Orders").
        var end = i;
        var start = end;
        while (start > 0 && (SqlTextAnalyzer.IsIdentifierChar(sql[start - 1]) || IsQuotedIdentifierChar(sql[start - 1]) || sql[start - 1] == '.' || sql[start - 1] == ' ' && InsideQuotes(sql, start - 1)))
            start--;

        var qualifier = sql[start..end];
        var parts = qualifier.Split('.', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim().Trim('[', ']', '"', '`'))
            .Where(p => p.Length > 0)
            .ToArray();
        return parts.Length == 0 ? null : string.Join(".", parts);
    }

    protected virtual bool IsQuotedIdentifierChar(char c) => c is '[' or ']' or '"';

    protected static int GetDepth(ParserRuleContext context)
    {
        var depth = 0;
        for (var current = context.Parent; current != null; current = current.Parent)
            depth++;
        return depth;
    }

    private bool InsideQuotes(string sql, int index)
    {
        var open = 0;
        for (var i = 0; i < index; i++)
        {
            if (sql[i] == '[') open++;
            else if (sql[i] == ']') open--;
            else if (sql[i] == '"') open = open == 0 ? 1 : 0;
        }
        return open > 0;
    }

    private static bool IsQueryContext(string typeName) => typeName is
        "Query_specificationContext" or "Select_coreContext" or "Simple_selectContext";
}
