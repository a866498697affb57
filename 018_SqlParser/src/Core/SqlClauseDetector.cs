/*
 * Finds the clause the cursor is in, either from a parse-tree context (by the words its generated
 * class name contains) or from the text before the cursor. The text path strips comments, keeps
 * only the innermost open parenthesis group and picks the clause keyword that occurs last;
 * subclasses add dialect keywords ahead of the standard ones.
 */
using System.Text.RegularExpressions;

namespace SqlParser.Core;

internal class SqlClauseDetector
{
    protected static readonly (string Pattern, SqlClause Clause)[] StandardClausePatterns =
    [
        (@"\bSELECT\b", SqlClause.Select),
        (@"\bFROM\b", SqlClause.From),
        (@"\bJOIN\b", SqlClause.Join),
        (@"\bAPPLY\b", SqlClause.Join),
        (@"\bON\b", SqlClause.On),
        (@"\bWHERE\b", SqlClause.Where),
        (@"\bGROUP\s+BY\b", SqlClause.GroupBy),
        (@"\bHAVING\b", SqlClause.Having),
        (@"\bORDER\s+BY\b", SqlClause.OrderBy),
        (@"\bINTO\b", SqlClause.Into),
        (@"\bVALUES\b", SqlClause.Values),
        (@"\bSET\b", SqlClause.Set),
        (@"\bWITH\b", SqlClause.Cte),
    ];

    protected virtual (string Pattern, SqlClause Clause)[] GetDialectSpecificPatterns() => [];

    public virtual SqlClause GetCurrentClause(object? context, int position)
    {
        if (context == null)
            return SqlClause.Unknown;

        // Checked from the most specific word to the broadest: "Order_by_clauseContext" is OrderBy,
        // "Select_listContext" Select, "Table_sourcesContext" From.
        var name = context.GetType().Name;
        if (Has(name, "order_by")) return SqlClause.OrderBy;
        if (Has(name, "group_by")) return SqlClause.GroupBy;
        if (Has(name, "having")) return SqlClause.Having;
        if (Has(name, "where")) return SqlClause.Where;
        if (Has(name, "join")) return SqlClause.Join;
        if (Has(name, "select_list") || Has(name, "target_list") || Has(name, "result_column")) return SqlClause.Select;
        if (Has(name, "from") || Has(name, "table_source")) return SqlClause.From;
        if (Has(name, "output")) return SqlClause.Select;
        if (Has(name, "values")) return SqlClause.Values;
        if (Has(name, "set_clause") || Has(name, "update_elem")) return SqlClause.Set;
        return SqlClause.Unknown;
    }

    public SqlClause? DetectFromText(string sql, int position)
    {
        if (string.IsNullOrWhiteSpace(sql))
            return null;

        var cursor = Math.Max(0, Math.Min(position, sql.Length));
        var text = SqlStringScanner.ExtractInnermostContext(SqlCommentStripper.Strip(sql[..cursor]));
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // The clause keyword that starts last wins; dialect patterns come first, so on a tie
        // (none is possible between different words) they would be preferred.
        SqlClause? result = null;
        var latest = -1;
        foreach (var (pattern, clause) in GetDialectSpecificPatterns().Concat(StandardClausePatterns))
        {
            var matches = Regex.Matches(text, pattern, RegexOptions.IgnoreCase);
            if (matches.Count == 0)
                continue;

            var index = matches[^1].Index;
            if (index > latest)
            {
                latest = index;
                result = clause;
            }
        }

        return result;
    }

    private static bool Has(string name, string word) => name.Contains(word, StringComparison.OrdinalIgnoreCase);
}
