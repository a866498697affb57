/*
 * Reads the statement kind of a parse-tree node from the keyword its text starts with, for nodes
 * whose generated class name does not say it is a statement.
 */
using Antlr4.Runtime;

namespace SqlParser.Providers.TSql;

internal static class TSqlStatementTypeDetector
{
    private static readonly (string Keyword, StatementType Type)[] StatementKeywords =
    [
        ("SELECT", StatementType.Select),
        ("INSERT", StatementType.Insert),
        ("UPDATE", StatementType.Update),
        ("DELETE", StatementType.Delete),
        ("MERGE", StatementType.Merge),
        ("CREATE", StatementType.Create),
        ("ALTER", StatementType.Alter),
        ("DROP", StatementType.Drop),
        ("TRUNCATE", StatementType.Truncate),
        ("EXEC", StatementType.Execute),
        ("EXECUTE", StatementType.Execute),
        ("DECLARE", StatementType.Declare),
        ("SET", StatementType.Set),
        ("WITH", StatementType.With),
    ];

    /// <summary>The statement kind named by the first token of the node, or null.</summary>
    public static StatementType? FindStatementKeyword(ParserRuleContext context)
    {
        var first = context.Start?.Text;
        if (string.IsNullOrEmpty(first) || context.ChildCount == 0)
            return null;

        foreach (var (keyword, type) in StatementKeywords)
        {
            if (first.Equals(keyword, StringComparison.OrdinalIgnoreCase))
                return type;
        }
        return null;
    }
}
