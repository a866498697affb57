/*
 * Decides what fits at the cursor. It reads the parser context and the text before the cursor and
 * sets the flags of the completion context:
 * - inside a string or comment: nothing;
 * - after "@": variables only;
 * - after "name.": the columns of the tables whose alias or name is "name"; when none matches, a
 *   schema table of that name (asked from the schema lookup), else "name" is a schema: its tables
 *   where a table goes, its functions elsewhere;
 * - where a table name goes (after FROM, JOIN, APPLY, INTO, UPDATE, or a comma in FROM): tables;
 * - inside the column list of INSERT INTO t (...): the columns of t;
 * - in an expression (select list, WHERE, ON, GROUP BY, HAVING, ORDER BY, SET, VALUES...):
 *   columns of every table in scope, aliases, functions, keywords and (T-SQL) variables;
 * - anywhere else (start of a statement, after a table): keywords.
 */
using System.Text.RegularExpressions;
using SqlParser.Core;

namespace SqlParser.Completion;

internal sealed class CompletionContextAnalyzer
{
    private static readonly Regex InsertColumnListPattern = new(
        @"\bINSERT\s+(?:INTO\s+)?((?:[\[""`]?[\w ]+?[\]""`]?\s*\.\s*){0,2}[\[""`]?[\w ]+?[\]""`]?)\s*\(([^()]*)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly string[] TableKeywords = ["FROM", "JOIN", "APPLY", "INTO", "UPDATE", "TABLE"];

    private static readonly string[] FunctionsWithFromSyntax = ["EXTRACT", "SUBSTRING", "TRIM", "OVERLAY", "POSITION"];

    private readonly DatabaseProvider _provider;
    private readonly ISchemaProvider? _schemaProvider;

    public CompletionContextAnalyzer(DatabaseProvider provider, ISchemaProvider? schemaProvider)
    {
        _provider = provider;
        _schemaProvider = schemaProvider;
    }

    public async Task<CompletionContext> AnalyzeAsync(ParserContext parserContext, string sql, int cursorPosition, CancellationToken cancellationToken)
    {
        sql ??= string.Empty;
        var cursor = Math.Max(0, Math.Min(cursorPosition, sql.Length));
        var before = sql[..cursor];
        var stripped = SqlCommentStripper.Strip(before);
        var tables = parserContext.AvailableTables;

        var builder = new Flags(parserContext, sql, cursorPosition);

        // A comment blanks out to spaces, so a difference at the end means the cursor is in one.
        if (IsInsideString(stripped) || (stripped.Length > 0 && stripped[^1] == ' ' && before[^1] != ' ' && !char.IsWhiteSpace(before[^1])))
            return builder.Build(tables);

        var prefix = CompletionPostProcessor.GetTypedPrefix(stripped, stripped.Length);
        var beforeWord = stripped[..(stripped.Length - prefix.Length)];

        if (prefix.StartsWith('@') && !prefix.StartsWith("@@"))
        {
            builder.Variables = true;
            return builder.Build(tables);
        }

        if (beforeWord.EndsWith('.'))
            return await AnalyzeAfterDotAsync(builder, parserContext, beforeWord, cancellationToken);

        if (IsTablePosition(beforeWord, parserContext.CurrentClause))
        {
            // The name being typed ("FROM Ord") is parsed as a table already; it is not one to offer.
            if (prefix.Length > 0)
                builder.ParserContext = parserContext with
                {
                    AvailableTables = tables.Where(t => t.Alias != null || t.SourceType != TableSourceType.Table || !string.Equals(t.Name, prefix, StringComparison.OrdinalIgnoreCase)).ToList()
                };
            builder.Tables = true;
            return builder.Build(tables);
        }

        var insertMatch = InsertColumnListPattern.Match(beforeWord);
        if (insertMatch.Success)
        {
            var parts = SplitName(insertMatch.Groups[1].Value);
            var target = tables.FirstOrDefault(t => string.Equals(t.Name, parts[^1], StringComparison.OrdinalIgnoreCase))
                ?? new TableReference { Name = parts[^1], Schema = parts.Length > 1 ? parts[^2] : null };
            builder.Columns = true;
            builder.InsertColumnList = true;
            return builder.Build([target]);
        }

        if (IsExpressionPosition(parserContext, beforeWord))
        {
            builder.Columns = true;
            builder.Aliases = true;
            builder.Functions = true;
            builder.Keywords = true;
            builder.Variables = _provider == DatabaseProvider.TSql && parserContext.AvailableVariables.Count > 0;
            return builder.Build(tables);
        }

        builder.Keywords = true;
        return builder.Build(tables);
    }

    private async Task<CompletionContext> AnalyzeAfterDotAsync(Flags builder, ParserContext parserContext, string beforeWord, CancellationToken cancellationToken)
    {
        var (qualifier, textBeforeName) = ReadQualifier(beforeWord);
        qualifier = parserContext.TableQualifier ?? qualifier;
        var tables = parserContext.AvailableTables;
        if (string.IsNullOrEmpty(qualifier))
            return builder.Build(tables);

        var isTablePosition = IsTablePosition(textBeforeName, parserContext.CurrentClause);
        if (!isTablePosition)
        {
            var matching = tables.Where(t => TableMatcherHelper.MatchesQualifier(t, qualifier, _provider)).ToList();
            if (matching.Count > 0)
            {
                builder.Columns = true;
                return builder.Build(matching);
            }

            // "Orders." names a schema table that is not (yet) in the query.
            if (_schemaProvider != null)
            {
                var sources = await _schemaProvider.GetTabularSourcesAsync(null, cancellationToken);
                if (sources != null && SchemaTableMatcher.FindMatchingTable(sources, qualifier, _provider) is { } source)
                {
                    builder.Columns = true;
                    return builder.Build([new TableReference { Name = source.Name, Schema = source.Schema, Database = source.Database }]);
                }
            }
        }

        // Otherwise the qualifier is a schema: its tables where a table goes, its functions elsewhere.
        builder.SchemaFilter = qualifier;
        if (isTablePosition)
            builder.Tables = true;
        else
            builder.Functions = true;
        return builder.Build(tables);
    }

    private static bool IsTablePosition(string beforeWord, SqlClause? clause)
    {
        var text = beforeWord.TrimEnd();
        if (text.Length == 0)
            return false;

        if (text[^1] == ',')
            return clause == SqlClause.From && SqlStringScanner.FindLastUnmatchedOpenParen(text) < 0;

        var start = text.Length;
        while (start > 0 && char.IsLetter(text[start - 1]))
            start--;
        var lastWord = text[start..];
        if (!TableKeywords.Contains(lastWord, StringComparer.OrdinalIgnoreCase))
            return false;

        // "EXTRACT(YEAR FROM " is an argument, not a FROM clause.
        var openParen = SqlStringScanner.FindLastUnmatchedOpenParen(text);
        if (openParen > 0)
        {
            var nameEnd = openParen;
            while (nameEnd > 0 && char.IsWhiteSpace(text[nameEnd - 1]))
                nameEnd--;
            var nameStart = nameEnd;
            while (nameStart > 0 && (char.IsLetterOrDigit(text[nameStart - 1]) || text[nameStart - 1] == '_'))
                nameStart--;
            if (FunctionsWithFromSyntax.Contains(text[nameStart..nameEnd], StringComparer.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    private static bool IsExpressionPosition(ParserContext parserContext, string beforeWord)
    {
        if (parserContext.CurrentClause is SqlClause.Select or SqlClause.Where or SqlClause.On or SqlClause.GroupBy
            or SqlClause.Having or SqlClause.OrderBy or SqlClause.Set or SqlClause.Values or SqlClause.Top
            or SqlClause.Over or SqlClause.Partition)
            return true;

        // Inside the argument list of a call: "COUNT(" or "dbo.fn(1, ".
        return parserContext.FunctionCallContext != null && beforeWord.TrimEnd().Length > 0;
    }

    /// <summary>
    /// The dotted name that ends at the final dot of the text ("dbo.Orders" from "FROM dbo.Orders."),
    /// with quotes removed, and the text in front of that name.
    /// </summary>
    private static (string? Qualifier, string TextBefore) ReadQualifier(string beforeWord)
    {
        var end = beforeWord.Length - 1;
        var start = end;
        var inQuotes = false;
        while (start > 0)
        {
            var c = beforeWord[start - 1];
            if (c is ']' or '"' or '`' && !inQuotes) inQuotes = true;
            else if (c is '[' || (c is '"' or '`' && inQuotes)) inQuotes = false;
            else if (!inQuotes && !(char.IsLetterOrDigit(c) || c is '_' or '.' or '#' or '$')) break;
            start--;
        }

        var parts = SplitName(beforeWord[start..end]);
        return (parts.Length == 0 ? null : string.Join(".", parts), beforeWord[..start]);
    }

    private static string[] SplitName(string name) => name
        .Split('.', StringSplitOptions.RemoveEmptyEntries)
        .Select(p => p.Trim().Trim('[', ']', '"', '`').Trim())
        .Where(p => p.Length > 0)
        .ToArray();

    private static bool IsInsideString(string text)
    {
        var inString = false;
        foreach (var c in text)
        {
            if (c == '\'')
                inString = !inString;
        }
        return inString;
    }

    private sealed class Flags(ParserContext parserContext, string sql, int cursorPosition)
    {
        public bool Columns, Tables, Keywords, Variables, Aliases, Functions, InsertColumnList;
        public string? SchemaFilter;
        public ParserContext ParserContext = parserContext;

        public CompletionContext Build(IReadOnlyList<TableReference> tablesToQuery) => new()
        {
            ParserContext = ParserContext,
            Sql = sql,
            CursorPosition = cursorPosition,
            TablesToQuery = tablesToQuery,
            ShouldSuggestColumns = Columns,
            ShouldSuggestTables = Tables,
            ShouldSuggestKeywords = Keywords,
            ShouldSuggestVariables = Variables,
            ShouldSuggestAliases = Aliases,
            ShouldSuggestFunctions = Functions,
            SchemaFilter = SchemaFilter,
            IsInInsertColumnList = InsertColumnList
        };
    }
}
