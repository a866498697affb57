/*
 * Answers hover requests for SQL text. GetQuickInfoAsync checks the cursor and asks the parser for
 * the tables, columns and variables in scope. ExtractTokenAtPosition, with its bracket and
 * variable helpers, then cuts out the word under the cursor. That word passes through a chain of
 * resolvers (variable, alias, table, column, built-in function, schema function, keyword), and the
 * first non-null IdentifierInfo wins; an unknown-identifier result is the last resort. The parser
 * is required. The optional schema provider supplies column data types and database functions
 * through async calls that share the caller's cancellation token.
 */
using SqlParser.Completion;
using SqlParser.Providers.MySQL;
using SqlParser.Providers.Oracle;
using SqlParser.Providers.PostgreSQL;
using SqlParser.Providers.SQLite;
using SqlParser.Providers.TSql;

namespace SqlParser.QuickInfo;

/// <summary>
/// Service for providing quick info about SQL identifiers at a given cursor position.
/// </summary>
public class SqlQuickInfoService
{
    /// <summary>
    /// Supplies the scope context, the database provider used to pick built-in functions, and the
    /// reserved-keyword test.
    /// </summary>
    private readonly ISqlParser _parser;
    /// <summary>
    /// Null when no schema is available; column lookup then relies only on the parse tree,
    /// enrichment is skipped and schema functions never match.
    /// </summary>
    private readonly ISchemaProvider? _schemaProvider;

    /// <summary>
    /// Initializes a new instance of the <see cref="SqlQuickInfoService"/> class.
    /// </summary>
    /// <param name="parser">The SQL parser instance.</param>
    /// <param name="schemaProvider">Optional schema provider for database object lookups.</param>
    public SqlQuickInfoService(ISqlParser parser, ISchemaProvider? schemaProvider = null)
    {
        // Rejects a null parser at construction, since every request calls it; a null schema
        // provider is accepted.
        _parser = parser ?? throw new ArgumentNullException(nameof(parser));
        _schemaProvider = schemaProvider;
    }

    /// <summary>
    /// Gets quick info for the SQL identifier at the given cursor position.
    /// </summary>
    /// <param name="sql">The SQL text to analyze.</param>
    /// <param name="position">The zero-based character position of the cursor.</param>
    /// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
    /// <returns>Quick info about the identifier at the position, or null if none found.</returns>
    public async Task<IdentifierInfo?> GetQuickInfoAsync(
        string sql,
        int position,
        CancellationToken cancellationToken = default)
    {
        // Position may equal sql.Length, so a cursor just after the last character still counts;
        // empty text or an out-of-range position returns null before the parser is called.
        if (string.IsNullOrEmpty(sql) || position < 0 || position > sql.Length)
            return null;

        // 1. Parse the SQL to extract tables, columns, variables
        var context = _parser.GetContextAtPosition(sql, position);

        // 2. Get the identifier at the cursor position
        var identifierInfo = ExtractTokenAtPosition(sql, position);
        // Null means there is no identifier character at or just before the cursor, such as a
        // cursor sitting between two spaces.
        if (identifierInfo is null)
            return null;

        // Start and Length cover the source span, including any brackets, while text holds the
        // name itself.
        var (text, start, length) = identifierInfo.Value;

        // Skip if it's punctuation or whitespace
        if (string.IsNullOrWhiteSpace(text) || IsPunctuation(text))
            return null;

        // 3. Resolve the identifier in priority order
        return TryResolveVariable(text, start, length, context.AvailableVariables)
            ?? TryResolveAlias(text, start, length, context.AvailableTables)
            ?? TryResolveTable(text, start, length, context.AvailableTables)
            ?? await TryResolveColumnAsync(text, start, length, context, cancellationToken)
            ?? TryResolveBuiltInFunction(text, start, length)
            ?? await TryResolveSchemaFunctionAsync(text, start, length, cancellationToken)
            ?? TryResolveKeyword(text, start, length)
            ?? CreateUnknownIdentifier(text, start, length);
    }

    /// <summary>
    /// Clamps the cursor to the last character and steps back one character when the cursor sits
    /// just after a word. Bracketed names and variables go to their own extractors; otherwise the
    /// span grows in both directions over identifier characters. In "SELECT name FROM t" with
    /// position 11 (the space after name), tokenStart moves to 10, the backward scan stops at 7 and
    /// the forward scan at 10, giving ("name", 7, 4).
    /// </summary>
    private static (string Text, int Start, int Length)? ExtractTokenAtPosition(string sql, int position)
    {
        if (string.IsNullOrEmpty(sql) || position < 0 || position > sql.Length)
            return null;

        // Find token boundaries around the position
        var tokenStart = Math.Min(position, sql.Length - 1);
        if (tokenStart < 0)
            return null;

        // If we landed on whitespace or punctuation, try the previous character
        if (!IsIdentifierChar(sql[tokenStart]) && !IsQuotedIdentifierStart(sql, tokenStart))
        {
            // Falling back one character lets a cursor placed right after a word, as at the end of
            // a line, still pick that word.
            if (position > 0 && IsIdentifierChar(sql[position - 1]))
                tokenStart = position - 1;
            else
                return null;
        }

        // Handle quoted identifiers [name]
        if (IsQuotedIdentifierStart(sql, tokenStart))
            return ExtractQuotedIdentifier(sql, tokenStart);

        // Handle variables @name
        if (sql[tokenStart] == '@')
            return ExtractVariable(sql, tokenStart);

        // Extend backwards to find the start of the identifier
        var start = tokenStart;
        // Because '@' and '#' count as identifier characters, this scan already takes in variable
        // prefixes and temporary-table marks such as #tmp.
        while (start > 0 && IsIdentifierChar(sql[start - 1]))
            start--;

        // Check if there's an @ before the identifier (could be part of variable)
        if (start > 0 && sql[start - 1] == '@')
        {
            start--;
            // Check for @@
            if (start > 0 && sql[start - 1] == '@')
                start--;
        }

        // Extend forward to find the end of the identifier
        var end = tokenStart;
        // Stops at the last index so that end + 1 never reads past the string; end is inclusive,
        // hence the + 1 in the length.
        while (end < sql.Length - 1 && IsIdentifierChar(sql[end + 1]))
            end++;

        var length = end - start + 1;
        return (sql[start..(start + length)], start, length);
    }

    /// <summary>
    /// Scans left from pos to the nearest '[' and right to the nearest ']', returning the text
    /// between them and a span that includes both brackets. For "[Order Details]" with pos 5, start
    /// is 0, end is 14 and the result is ("Order Details", 0, 15).
    /// </summary>
    private static (string Text, int Start, int Length)? ExtractQuotedIdentifier(string sql, int pos)
    {
        // Find the start of the quoted identifier
        var start = pos;
        while (start > 0 && sql[start] != '[')
            start--;

        // Reached when the left scan hits index 0 without finding '[', as with a stray ']' that
        // has no opener.
        if (sql[start] != '[')
            return null;

        // Find the end of the quoted identifier
        var end = pos;
        while (end < sql.Length && sql[end] != ']')
            end++;

        // An unclosed bracket takes everything up to the end of the text as the name.
        if (end >= sql.Length)
            end = sql.Length - 1;

        var length = end - start + 1;
        var text = sql[start..(start + length)].TrimStart('[').TrimEnd(']');
        return (text, start, length);
    }

    private static (string Text, int Start, int Length)? ExtractVariable(string sql, int pos)
    {
        // Find the start including @ or @@
        var start = pos;
        if (start > 0 && sql[start - 1] == '@')
            start--;

        // Find the end of the variable name
        var end = pos;
        while (end < sql.Length - 1 && IsIdentifierChar(sql[end + 1]))
            end++;

        var length = end - start + 1;
        return (sql[start..(start + length)], start, length);
    }

    /// <summary>
    /// True on a bracket itself, or when more '[' than ']' appear from the start of the text
    /// through pos, meaning pos lies inside an open bracketed name. For "[my col]" at pos 3 the
    /// depth is 1, so the space counts; the count rescans from index 0 on every call.
    /// </summary>
    private static bool IsQuotedIdentifierStart(string sql, int pos)
    {
        if (sql[pos] == '[' || sql[pos] == ']')
            return true;

        // Check if we're inside a quoted identifier
        var depth = 0;
        for (var i = 0; i <= pos && i < sql.Length; i++)
        {
            if (sql[i] == '[')
                depth++;
            else if (sql[i] == ']')
                depth--;
        }

        return depth > 0;
    }

    /// <summary>
    /// Includes '@' for variables and '#' for temporary table names, so both stay part of the
    /// extracted word.
    /// </summary>
    private static bool IsIdentifierChar(char c) =>
        char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#';

    /// <summary>
    /// Only a single character from this set counts as punctuation; longer tokens never do.
    /// </summary>
    private static bool IsPunctuation(string text) =>
        text.Length == 1 && ".,(;=<>+-*/".Contains(text[0]);

    /// <summary>
    /// Any word starting with '@' resolves here, matched case-insensitively against the declared
    /// variables. When none matches, a generic variable result is returned, so such words never
    /// reach the later resolvers.
    /// </summary>
    private static IdentifierInfo? TryResolveVariable(
        string text,
        int start,
        int length,
        IReadOnlyList<VariableReference> variables)
    {
        if (!text.StartsWith('@'))
            return null;

        var variable = variables.FirstOrDefault(v =>
            string.Equals(v.Name, text, StringComparison.OrdinalIgnoreCase));

        if (variable is not null)
        {
            // Table variables get no type in the description; other variables show their DataType,
            // or "unknown type" when it is null.
            return new IdentifierInfo
            {
                Text = text,
                Start = start,
                Length = length,
                Kind = IdentifierKind.Variable,
                ResolvedVariable = variable,
                Description = variable.IsTableVariable
                    ? $"Table variable: {variable.Name}"
                    : $"Variable: {variable.Name} ({variable.DataType ?? "unknown type"})"
            };
        }

        // Even if not found in parsed context, it looks like a variable
        return new IdentifierInfo
        {
            Text = text,
            Start = start,
            Length = length,
            Kind = IdentifierKind.Variable,
            Description = $"Variable: {text}"
        };
    }

    /// <summary>
    /// Runs before the table lookup, so a word that is both one table's alias and another table's
    /// name resolves as the alias. Tables with a null or empty alias are skipped.
    /// </summary>
    private static IdentifierInfo? TryResolveAlias(
        string text,
        int start,
        int length,
        IReadOnlyList<TableReference> tables)
    {
        var table = tables.FirstOrDefault(t =>
            !string.IsNullOrEmpty(t.Alias) &&
            string.Equals(t.Alias, text, StringComparison.OrdinalIgnoreCase));

        if (table is not null)
        {
            return new IdentifierInfo
            {
                Text = text,
                Start = start,
                Length = length,
                Kind = IdentifierKind.Alias,
                ResolvedTable = table,
                Description = $"Alias for table: {table.FullyQualifiedName}"
            };
        }

        return null;
    }

    private static IdentifierInfo? TryResolveTable(
        string text,
        int start,
        int length,
        IReadOnlyList<TableReference> tables)
    {
        // Matches either the table's Name or its ReferenceName, taking the first table in scope
        // order that fits.
        var table = tables.FirstOrDefault(t =>
            string.Equals(t.Name, text, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(t.ReferenceName, text, StringComparison.OrdinalIgnoreCase));

        if (table is not null)
        {
            return new IdentifierInfo
            {
                Text = text,
                Start = start,
                Length = length,
                Kind = IdentifierKind.Table,
                ResolvedTable = table,
                Description = $"Table: {table.FullyQualifiedName}"
            };
        }

        return null;
    }

    /// <summary>
    /// Columns the parser saw take precedence and are enriched with schema data when possible.
    /// Otherwise each table in scope is asked for its columns in order, one schema call per table,
    /// and the first table holding a column of that name decides.
    /// </summary>
    private async Task<IdentifierInfo?> TryResolveColumnAsync(
        string text,
        int start,
        int length,
        ParserContext context,
        CancellationToken cancellationToken)
    {
        // First try columns found in the parse tree
        var parseTimeColumn = context.AvailableColumns.FirstOrDefault(c =>
            string.Equals(c.Name, text, StringComparison.OrdinalIgnoreCase));

        // When enrichment finds nothing it returns null, so the parse-time column is used as it
        // is.
        if (parseTimeColumn is not null)
        {
            // Enrich with schema data if available
            var column = await TryEnrichColumnFromSchemaAsync(parseTimeColumn, context.AvailableTables, cancellationToken)
                ?? parseTimeColumn;

            return CreateColumnIdentifierInfo(text, start, length, column);
        }

        // Try schema provider if available
        if (_schemaProvider is not null)
        {
            foreach (var table in context.AvailableTables)
            {
                var columns = await _schemaProvider.GetColumnsAsync(table, cancellationToken);
                // A null column list is skipped and the search moves on to the next table.
                if (columns is not null)
                {
                    var column = columns.FirstOrDefault(c =>
                        string.Equals(c.Name, text, StringComparison.OrdinalIgnoreCase));

                    if (column is not null)
                        return CreateColumnIdentifierInfo(text, start, length, column);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the schema's entry for the column, or null when there is no schema provider, no
    /// target table, or no such column in the schema. The target table is found by matching the
    /// column's table name against aliases, then against table names and reference names, then by
    /// using the column's own table reference, and finally by taking the first table in scope. For
    /// o.Total with "Orders o" in scope, the alias match picks Orders.
    /// </summary>
    private async Task<ColumnReference?> TryEnrichColumnFromSchemaAsync(
        ColumnReference column,
        IReadOnlyList<TableReference> tables,
        CancellationToken cancellationToken)
    {
        // Column already has a data type
        if (column.DataType is not null || _schemaProvider is null)
            return null;

        TableReference? targetTable = null;

        // Try to match by table reference
        if (column.Table is not null)
        {
            var columnTableRef = column.Table;
            targetTable = tables.FirstOrDefault(t =>
                !string.IsNullOrEmpty(t.Alias) &&
                string.Equals(t.Alias, columnTableRef.Name, StringComparison.OrdinalIgnoreCase));

            targetTable ??= tables.FirstOrDefault(t =>
                string.Equals(t.Name, columnTableRef.Name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(t.ReferenceName, columnTableRef.Name, StringComparison.OrdinalIgnoreCase));

            // Try to look up schema by qualified name
            if (targetTable is null && !string.IsNullOrEmpty(columnTableRef.Name))
                targetTable = columnTableRef;
        }

        // If no specific table, use the first available table
        targetTable ??= tables.FirstOrDefault();

        if (targetTable is null)
            return null;

        // Compares by column name only, ignoring case; the schema column then replaces the
        // parse-time one entirely.
        var columns = await _schemaProvider.GetColumnsAsync(targetTable, cancellationToken);
        return columns?.FirstOrDefault(c =>
            string.Equals(c.Name, column.Name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The description reads "Column: name (type)" and, when the column has a table, adds " from "
    /// and that table's ReferenceName; without a DataType the type part is left out.
    /// </summary>
    private static IdentifierInfo CreateColumnIdentifierInfo(string text, int start, int length, ColumnReference column)
    {
        var description = column.DataType is not null
            ? $"Column: {column.Name} ({column.DataType})"
            : $"Column: {column.Name}";

        if (column.Table is not null)
            description += $" from {column.Table.ReferenceName}";

        return new IdentifierInfo
        {
            Text = text,
            Start = start,
            Length = length,
            Kind = IdentifierKind.Column,
            ResolvedColumn = column,
            ResolvedTable = column.Table,
            Description = description
        };
    }

    /// <summary>
    /// Scans the provider's full list on every call, ignoring case. Functions in the Aggregate
    /// category are reported as aggregate functions, and all others as built-ins.
    /// </summary>
    private IdentifierInfo? TryResolveBuiltInFunction(string text, int start, int length)
    {
        var builtInProvider = GetBuiltInFunctionsProvider(_parser.Provider);
        if (builtInProvider is null)
            return null;

        var builtInFunction = builtInProvider.GetAll()
            .FirstOrDefault(f => string.Equals(f.Name, text, StringComparison.OrdinalIgnoreCase));

        if (builtInFunction is not null)
        {
            var kind = builtInFunction.Category == BuiltInFunctionCategory.Aggregate
                ? IdentifierKind.AggregateFunction
                : IdentifierKind.BuiltInFunction;

            return new IdentifierInfo
            {
                Text = text,
                Start = start,
                Length = length,
                Kind = kind,
                ResolvedBuiltInFunction = builtInFunction,
                Description = builtInFunction.Description ?? $"Built-in function: {builtInFunction.Name}"
            };
        }

        return null;
    }

    /// <summary>
    /// Maps the parser's dialect to its shared function catalogue; any other provider gets null,
    /// and the built-in lookup is skipped.
    /// </summary>
    private static IBuiltInFunctionsProvider? GetBuiltInFunctionsProvider(DatabaseProvider provider) => provider switch
    {
        DatabaseProvider.TSql => TSqlBuiltInFunctionsProvider.Instance,
        DatabaseProvider.SQLite => SQLiteBuiltInFunctionsProvider.Instance,
        DatabaseProvider.PostgreSQL => PostgreSQLBuiltInFunctionsProvider.Instance,
        DatabaseProvider.MySQL => MySQLBuiltInFunctionsProvider.Instance,
        DatabaseProvider.Oracle => OracleBuiltInFunctionsProvider.Instance,
        _ => null
    };

    /// <summary>
    /// Fetches the scalar function list from the schema on every hover, passing null as the first
    /// argument. A null or empty list, or no matching name, lets resolution fall through to
    /// keywords. Aggregate function types are reported as aggregates.
    /// </summary>
    private async Task<IdentifierInfo?> TryResolveSchemaFunctionAsync(
        string text,
        int start,
        int length,
        CancellationToken cancellationToken)
    {
        if (_schemaProvider is null)
            return null;

        var schemaFunctions = await _schemaProvider.GetScalarFunctionsAsync(null, cancellationToken);
        if (schemaFunctions is null || schemaFunctions.Count == 0)
            return null;

        var schemaFunction = schemaFunctions.FirstOrDefault(f =>
            string.Equals(f.Name, text, StringComparison.OrdinalIgnoreCase));

        if (schemaFunction is not null)
        {
            var kind = schemaFunction.FunctionType == SchemaFunctionType.Aggregate
                ? IdentifierKind.AggregateFunction
                : IdentifierKind.SchemaFunction;

            return new IdentifierInfo
            {
                Text = text,
                Start = start,
                Length = length,
                Kind = kind,
                ResolvedSchemaFunction = schemaFunction,
                Description = schemaFunction.Description ?? $"Function: {schemaFunction.FullyQualifiedName}"
            };
        }

        return null;
    }

    /// <summary>
    /// Leaves the reserved-word test to the parser, so the keyword set depends on its dialect.
    /// </summary>
    private IdentifierInfo? TryResolveKeyword(string text, int start, int length)
    {
        if (_parser.IsReservedKeyword(text))
        {
            return new IdentifierInfo
            {
                Text = text,
                Start = start,
                Length = length,
                Kind = IdentifierKind.Keyword,
                Description = GetKeywordDescription(text)
            };
        }

        return null;
    }

    /// <summary>
    /// The last step of the chain and never null, so any token that gets past the earlier checks
    /// produces a result.
    /// </summary>
    private static IdentifierInfo CreateUnknownIdentifier(string text, int start, int length)
    {
        return new IdentifierInfo
        {
            Text = text,
            Start = start,
            Length = length,
            Kind = IdentifierKind.Unknown,
            Description = $"Identifier: {text}"
        };
    }

    /// <summary>
    /// Compares upper-cased text, so case does not matter; reserved words not listed here get a
    /// null description.
    /// </summary>
    private static string? GetKeywordDescription(string keyword)
    {
        return keyword.ToUpperInvariant() switch
        {
            "OFFSET" => "Skips a number of rows before returning results.",
            "FETCH" => "Returns a specific number of rows.",
            "NEXT" => "Used with FETCH to get rows.",
            "ROWS" => "Specifies the number of rows.",
            "ONLY" => "Limits the rows returned.",
            "WITH" => "Defines a Common Table Expression (CTE).",
            "OVER" => "Defines a window for window functions.",
            "PARTITION" => "Divides the result set into partitions.",
            "ROLLUP" => "Creates subtotals and grand totals.",
            "CUBE" => "Creates subtotals for all combinations.",
            "GROUPING" => "Indicates whether a column is aggregated.",
            "MERGE" => "Performs insert, update, or delete based on conditions.",
            "MATCHED" => "Used in MERGE for matching rows.",
            "OUTPUT" => "Returns information from modified rows.",
            "INSERTED" => "Pseudo-table containing inserted rows in triggers.",
            "DELETED" => "Pseudo-table containing deleted rows in triggers.",
            "SAVE" => "Creates a savepoint within a transaction.",
            "TRY" => "Starts a TRY block for error handling.",
            "CATCH" => "Handles errors from a TRY block.",
            "THROW" => "Raises an exception.",
            "RAISERROR" => "Generates an error message.",
            "GO" => "Signals the end of a batch.",
            "USE" => "Changes the current database.",
            _ => null
        };
    }
}
