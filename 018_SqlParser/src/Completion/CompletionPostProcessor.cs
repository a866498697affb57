/*
 * Last pass over the collected completion items. Items with the same label and kind are merged
 * (the first, which comes from the earlier source, stays), and parsed "columns" that are really
 * expressions are dropped. Items are then ranked: labels that
 * start with the word being typed come first, then labels that contain it, then the rest; within
 * each rank the source order (variables, aliases, tables, columns, functions, keywords) is kept.
 * The options may drop non-matching items, and the list is cut at the maximum count.
 */
namespace SqlParser.Completion;

internal sealed class CompletionPostProcessor
{
    public IReadOnlyList<CompletionItem> Process(List<CompletionItem> items, CompletionContext context, CompletionOptions? options)
    {
        options ??= CompletionOptions.Default;
        var prefix = GetTypedPrefix(context.Sql, context.CursorPosition);

        var seen = new HashSet<(string, CompletionItemKind)>();
        var ranked = new List<(int Rank, int Order, CompletionItem Item)>();
        foreach (var item in items)
        {
            if (string.IsNullOrEmpty(item.Label) || !seen.Add((item.Label.ToUpperInvariant(), item.Kind)))
                continue;

            // A column read from the parse tree may be a whole expression ("COUNT(*)", "*"); only
            // names are offered.
            if (item.Kind == CompletionItemKind.Column && item.Label.IndexOfAny(['(', ')', ',', '*']) >= 0)
                continue;

            var rank = Rank(item.Label, prefix);
            if (options.FilterByPrefix && rank > 1)
                continue;
            ranked.Add((rank, ranked.Count, item));
        }

        var max = options.MaxItems > 0 ? options.MaxItems : int.MaxValue;
        return ranked
            .OrderBy(r => r.Rank)
            .ThenBy(r => r.Order)
            .Take(max)
            .Select(r => r.Item)
            .ToList();
    }

    /// <summary>
    /// The word the cursor ends: identifier characters and a leading @ or #, without the quote that
    /// opens a quoted name. Empty after a space, a dot or an operator.
    /// </summary>
    internal static string GetTypedPrefix(string? sql, int cursor)
    {
        if (string.IsNullOrEmpty(sql))
            return string.Empty;

        var end = Math.Max(0, Math.Min(cursor, sql.Length));
        var start = end;
        while (start > 0 && (char.IsLetterOrDigit(sql[start - 1]) || sql[start - 1] is '_' or '@' or '#' or '$'))
            start--;
        return sql[start..end];
    }

    private static int Rank(string label, string prefix)
    {
        if (prefix.Length == 0)
            return 0;

        var bare = label.Trim('[', ']', '"', '`');
        if (bare.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || prefix.StartsWith('@') && bare.StartsWith(prefix[1..], StringComparison.OrdinalIgnoreCase))
            return 0;
        if (bare.Contains(prefix.TrimStart('@'), StringComparison.OrdinalIgnoreCase))
            return 1;
        return 2;
    }
}
