/*
 * Collects the tables, table-valued functions and common table expressions that a possibly
 * unfinished T-SQL query refers to, using regular expressions instead of a parse.
 * ExtractTablesFromSqlText fills one list in a fixed order. It takes CTE names from the first WITH
 * clause, then function calls after FROM, JOIN or APPLY, then plain names after FROM, JOIN, APPLY,
 * UPDATE and INSERT INTO, and finally names after commas in the first FROM clause. Every step
 * skips entries already in the list, and IsKeyword keeps words like WHERE from being taken as
 * names or aliases. FindMatchingCloseParen lets the function steps find the alias written after an
 * argument list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlParser.Providers.TSql;

/// <summary>
/// Extracts table and CTE declarations from T-SQL text without requiring the ANTLR parser.
/// Handles WITH clauses (including MERGE), FROM/JOIN/APPLY, UPDATE, INSERT, and comma-separated tables.
/// </summary>
internal static class TSqlTextPatternTableExtractor
{
    /// <summary>
    /// Given complete or partial SQL text, extract visible table/CTE references.
    /// </summary>
    public static List<TableReference> ExtractTablesFromSqlText(string sql)
    {
        // The list is shared by every step below, and the duplicate checks in later steps see what
        // earlier ones added.
        var tables = new List<TableReference>();

        // Extract WITH clause declarations first
        ExtractCtesFromText(sql, tables);

        // Extract TVFs
        ExtractTvfsFromText(sql, tables);

        // FROM, JOIN, APPLY, UPDATE, INSERT INTO patterns
        string[] patterns = [
            @"(?:FROM|JOIN)\s+(\[?[\w]+\]?(?:\.\[?[\w]+\]?){0,2})\s*(?:AS\s+)?(?:(?!JOIN\b)(\[?[\w]+\]?))?",
            @"(?:CROSS|OUTER)\s+APPLY\s+(\[?[\w]+\]?(?:\.\[?[\w]+\]?){0,2})\s*(?:AS\s+)?(\[?[\w]+\]?)?",
            @"UPDATE\s+(\[?[\w]+\]?(?:\.\[?[\w]+\]?){0,2})",
            @"INSERT\s+INTO\s+(\[?[\w]+\]?(?:\.\[?[\w]+\]?){0,2})",
        ];

        // Each pattern captures a name of one to three dotted parts, each optionally bracketed;
        // the FROM/JOIN and APPLY patterns also capture an optional alias, so "JOIN dbo.Orders AS
        // o" gives "dbo.Orders" and "o".
        foreach (var pattern in patterns)
        {
            var regex = new Regex(pattern, RegexOptions.IgnoreCase);
            foreach (Match m in regex.Matches(sql))
            {
                if (!m.Success) continue;

                string tableFullName = m.Groups[1].Value.Trim();
                // The UPDATE and INSERT INTO patterns have only group 1, so Groups.Count is 2 and
                // the alias is null; for FROM/JOIN an alias that did not match yields an empty
                // string, cleared below.
                string? alias = m.Groups.Count > 2 ? m.Groups[2].Value.Trim() : null;

                // Filter out keywords that look like table names (like WHERE, ORDER BY, etc)
                if (IsKeyword(tableFullName))
                    continue;

                // Skip TVFs (they contain '(' after the table name, but with possible whitespace)
                // We check the remaining text after Match m. If it starts with '(', it's a TVF
                int matchEnd = m.Index + m.Length;
                string remainingText = matchEnd < sql.Length ? sql[matchEnd..].TrimStart() : "";
                // The alias group cannot start at '(', so for "FROM dbo.fn(1) f" the match ends
                // after "dbo.fn" and the rest starts with '('; such calls were already recorded by
                // ExtractTvfsFromText and are skipped here.
                if (remainingText.StartsWith("(", StringComparison.Ordinal) && !pattern.StartsWith("INSERT", StringComparison.Ordinal)) continue;

                if (string.IsNullOrWhiteSpace(tableFullName))
                    continue;

                var nameParts = TSqlParseTreeUtilities.ParseFullTableName(tableFullName);
                if (nameParts.Length == 0)
                    continue;

                string? db = null;
                string? schema = null;
                string tableName;

                // Three or more parts map to database, schema and name using the first three, so
                // ["Sales", "dbo", "Orders"] gives database Sales, schema dbo, table Orders; two
                // parts give schema and name, and one part gives just the name.
                if (nameParts.Length >= 3)
                {
                    db = nameParts[0];
                    schema = nameParts[1];
                    tableName = nameParts[2];
                }
                else if (nameParts.Length == 2)
                {
                    schema = nameParts[0];
                    tableName = nameParts[1];
                }
                else
                {
                    tableName = nameParts[0];
                }

                // Validate alias
                if (!string.IsNullOrWhiteSpace(alias))
                {
                    // Brackets and double quotes are trimmed from the alias; a keyword caught as
                    // an alias, as in "FROM Orders WHERE", is dropped so the table is recorded
                    // without one.
                    alias = alias.Trim('[', ']', '"');
                    if (IsKeyword(alias))
                        alias = null;
                }
                else
                    alias = null;

                // Duplicates are judged by name, schema and alias only, so the same table under
                // two aliases is kept twice, while a repeat that differs only in database is not.
                if (!tables.Any(t => t.Name == tableName && t.Schema == schema && t.Alias == alias))
                {
                    tables.Add(new TableReference
                    {
                        Name = tableName,
                        Schema = schema,
                        Database = db,
                        Alias = alias,
                        SourceType = TableSourceType.Table
                    });
                }
            }
        }

        // Comma-separated names run last because the patterns above catch only the first name
        // after FROM.
        ExtractCommaSeparatedTables(sql, tables);

        return tables;
    }

    private static void ExtractCommaSeparatedTables(string sql, List<TableReference> tables)
    {
        // Find FROM clause up to WHERE, GROUP BY, HAVING, ORDER BY or top-level UNION etc
        var fromMatch = Regex.Match(sql, @"\bFROM\b", RegexOptions.IgnoreCase);
        // Only the first FROM in the text is examined; without one there is nothing to scan.
        if (!fromMatch.Success) return;

        int fromStart = fromMatch.Index + fromMatch.Length;

        var terminatorMatch = Regex.Match(
            sql[fromStart..],
            @"\b(WHERE|GROUP\s+BY|HAVING|ORDER\s+BY|UNION|INTERSECT|EXCEPT|FOR\s+XML|FOR\s+JSON)\b",
            RegexOptions.IgnoreCase);

        // The clause ends at the first WHERE, GROUP BY, HAVING, ORDER BY, set operator or FOR
        // XML/JSON after FROM, or at the end of the text for an unfinished query.
        int fromEnd = terminatorMatch.Success
            ? fromStart + terminatorMatch.Index
            : sql.Length;

        string fromClause = sql[fromStart..fromEnd];

        // Names are taken only after a comma, e.g. ", dbo.Items i" gives "dbo.Items"; the first
        // name in the clause is left to the FROM pattern.
        var namePattern = new Regex(
            @",\s*(\[?[\w]+\]?(?:\.\[?[\w]+\]?){0,2})",
            RegexOptions.IgnoreCase);

        foreach (Match m in namePattern.Matches(fromClause))
        {
            if (!m.Success) continue;
            if (TSqlTextAnalyzer.CalculateNestingLevel(fromClause, m.Index) > 0) continue;

            string tableFullName = m.Groups[1].Value.Trim();
            if (IsKeyword(tableFullName))
                continue;

            // Verify this is not a TVF - check that the characters after the name
            // (ignoring all whitespace/newlines) don't start immediately with '('
            int matchEnd = m.Index + m.Length;
            string remainingText = matchEnd < fromClause.Length ? fromClause[matchEnd..].TrimStart() : "";
            if (remainingText.StartsWith("(", StringComparison.Ordinal))
            {
                // Table-valued function: find its argument list and the alias after it
                int tvfOpenParen = sql.IndexOf('(', fromStart + matchEnd);
                // matchEnd is relative to fromClause, so fromStart is added above to find the '('
                // in the full text; an argument list with no matching ')' skips the entry.
                if (tvfOpenParen < 0) continue;
                int tvfMatchingCloseParen = FindMatchingCloseParen(sql, tvfOpenParen);
                if (tvfMatchingCloseParen < 0) continue;

                // Extract alias if present
                string? tvfAlias = null;
                if (tvfMatchingCloseParen + 1 < sql.Length)
                {
                    // The alias is read from the full text after the closing parenthesis, so ",
                    // dbo.fn(1) AS f" yields "f" even where that text lies past the clause end.
                    var tvfAliasMatch = Regex.Match(
                        sql[(tvfMatchingCloseParen + 1)..].TrimStart(),
                        @"^(?:AS\s+)?(\[?[\w]+\]?)(?:\s|$|,|;)",
                        RegexOptions.IgnoreCase);

                    if (tvfAliasMatch.Success)
                    {
                        string? pAlias = tvfAliasMatch.Groups[1].Value.Trim().Trim('[', ']', '"');
                        if (!string.IsNullOrWhiteSpace(pAlias) && !IsKeyword(pAlias))
                            tvfAlias = pAlias;
                    }
                }

                var tvfNameParts = TSqlParseTreeUtilities.ParseFullTableName(tableFullName);
                if (tvfNameParts.Length > 0)
                {
                    string? funcDb = null;
                    string? funcSchema = null;
                    string funcName;

                    if (tvfNameParts.Length >= 3)
                    {
                        funcDb = tvfNameParts[0];
                        funcSchema = tvfNameParts[1];
                        funcName = tvfNameParts[2];
                    }
                    else if (tvfNameParts.Length == 2)
                    {
                        funcSchema = tvfNameParts[0];
                        funcName = tvfNameParts[1];
                    }
                    else
                    {
                        funcName = tvfNameParts[0];
                    }

                    if (!tables.Any(t => t.Name == funcName && t.Schema == funcSchema && t.Alias == tvfAlias))
                    {
                        tables.Add(new TableReference
                        {
                            Name = funcName,
                            Schema = funcSchema,
                            Database = funcDb,
                            Alias = tvfAlias,
                            SourceType = TableSourceType.TableValuedFunction
                        });
                    }
                }
                // A function entry never falls through to the plain-table handling below.
                continue;
            }

            var nameParts = TSqlParseTreeUtilities.ParseFullTableName(tableFullName);
            if (nameParts.Length == 0)
                continue;

            string? db = null;
            string? schema = null;
            string tableName;

            if (nameParts.Length >= 3)
            {
                db = nameParts[0];
                schema = nameParts[1];
                tableName = nameParts[2];
            }
            else if (nameParts.Length == 2)
            {
                schema = nameParts[0];
                tableName = nameParts[1];
            }
            else
            {
                tableName = nameParts[0];
            }

            // Check for alias after table name
            var aliasMatch = Regex.Match(
                remainingText,
                @"^\s*(?:AS\s+)?(\[?[\w]+\]?)(?:\s|$|,|;)",
                RegexOptions.IgnoreCase);

            // remainingText is already trimmed, so ", Orders o " yields the alias "o"; when a
            // comma comes next, as in ", a, b", no alias is found.
            string? tableAlias = null;
            if (aliasMatch.Success)
            {
                string potentialAlias = aliasMatch.Groups[1].Value.Trim().Trim('[', ']', '"');
                if (!string.IsNullOrWhiteSpace(potentialAlias) && !IsKeyword(potentialAlias))
                    tableAlias = potentialAlias;
            }

            if (!tables.Any(t => t.Name == tableName && t.Schema == schema && t.Alias == tableAlias))
            {
                tables.Add(new TableReference
                {
                    Name = tableName,
                    Schema = schema,
                    Database = db,
                    Alias = tableAlias,
                    SourceType = TableSourceType.Table
                });
            }
        }
    }

    /// <summary>
    /// Function calls are recognized by a '(' right after the name, whitespace allowed, following
    /// FROM, JOIN or CROSS/OUTER APPLY.
    /// </summary>
    private static void ExtractTvfsFromText(string sql, List<TableReference> tables)
    {
        // Look for FROM/APPLY followed by name and open paren
        string[] patterns = [
            @"(?:FROM|JOIN)\s+(\[?[\w]+\]?(?:\.\[?[\w]+\]?){0,2})\s*\(",
            @"(?:CROSS|OUTER)\s+APPLY\s+(\[?[\w]+\]?(?:\.\[?[\w]+\]?){0,2})\s*\("
        ];

        foreach (var pattern in patterns)
        {
            var regex = new Regex(pattern, RegexOptions.IgnoreCase);
            foreach (Match m in regex.Matches(sql))
            {
                if (!m.Success) continue;

                string fullName = m.Groups[1].Value.Trim();
                if (IsKeyword(fullName)) continue;

                // The match ends with '('
                int openParen = m.Index + m.Length - 1;

                // Find matching close paren
                int closeParenIndex = FindMatchingCloseParen(sql, openParen);

                // An unclosed argument list, common while typing, is treated as running to the end
                // of the text; the entry is still recorded, just without an alias.
                if (closeParenIndex < 0)
                    closeParenIndex = sql.Length - 1;

                // Extract alias after close paren
                string? alias = null;
                if (closeParenIndex + 1 < sql.Length)
                {
                    var aliasMatch = Regex.Match(
                        sql[(closeParenIndex + 1)..].TrimStart(),
                        @"^(?:AS\s+)?(\[?[\w]+\]?)(?:\s|$|,|;)",
                        RegexOptions.IgnoreCase);

                    if (aliasMatch.Success)
                    {
                        string potentialAlias = aliasMatch.Groups[1].Value.Trim().Trim('[', ']', '"');
                        if (!string.IsNullOrWhiteSpace(potentialAlias) && !IsKeyword(potentialAlias))
                            alias = potentialAlias;
                    }
                }

                var nameParts = TSqlParseTreeUtilities.ParseFullTableName(fullName);
                if (nameParts.Length == 0) continue;

                string? db = null;
                string? schema = null;
                string functionName;

                if (nameParts.Length >= 3)
                {
                    db = nameParts[0];
                    schema = nameParts[1];
                    functionName = nameParts[2];
                }
                else if (nameParts.Length == 2)
                {
                    schema = nameParts[0];
                    functionName = nameParts[1];
                }
                else
                {
                    functionName = nameParts[0];
                }

                if (!tables.Any(t => t.Name == functionName && t.Schema == schema && t.Alias == alias))
                {
                    tables.Add(new TableReference
                    {
                        Name = functionName,
                        Schema = schema,
                        Database = db,
                        Alias = alias,
                        SourceType = TableSourceType.TableValuedFunction
                    });
                }
            }
        }
    }

    /// <summary>
    /// Returns the index of the ')' that closes the '(' at openParenIndex, counting depth from 1
    /// and ignoring parentheses inside single- or double-quoted text. For "fn('a)', (1))" the
    /// quoted ')' is skipped, the inner pair takes depth to 2 and back, and the last ')' is
    /// returned. Returns -1 when the text ends first.
    /// </summary>
    private static int FindMatchingCloseParen(string sql, int openParenIndex)
    {
        int depth = 1;
        bool inQuote = false;
        char quoteChar = '\0';

        for (int i = openParenIndex + 1; i < sql.Length; i++)
        {
            char c = sql[i];

            // Handle string quotes
            if (c == '\'' || c == '"')
            {
                if (!inQuote)
                {
                    inQuote = true;
                    quoteChar = c;
                    continue;
                }
            }

            if (c == quoteChar && inQuote)
            {
                // A doubled quote character inside a quoted run, as in 'it''s', is an escaped
                // quote and does not end the run.
                if (i + 1 < sql.Length && sql[i + 1] == quoteChar)
                {
                    i++; // Skip escaped quote
                    continue;
                }
                inQuote = false;
            }

            if (inQuote) continue;

            if (c == '(')
                depth++;
            else if (c == ')')
            {
                depth--;
                if (depth == 0)
                    return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Only the first WITH is read, and its definitions end at the first SELECT, INSERT, UPDATE,
    /// DELETE or MERGE outside parentheses, or at the end of the text.
    /// </summary>
    private static void ExtractCtesFromText(string sql, List<TableReference> tables)
    {
        // Look for WITH clause preceding SELECT/INSERT/UPDATE/DELETE/MERGE
        var withRegex = new Regex(
            @"\bWITH\s+((?:[^()]|\((?<d>)|\)(?<-d>)?)*?)(?=(?(d)(?!))(?:\bSELECT\b|\bINSERT\b|\bUPDATE\b|\bDELETE\b|\bMERGE\b)|\z)",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        var match = withRegex.Match(sql);
        if (!match.Success) return;

        string cteDefs = match.Groups[1].Value;

        // Match "name [ (col, list) ] AS ("
        var cteDefRegex = new Regex(
            @"(\[?[\w]+\]?)\s*(?:\(([^)]*)\))?\s*AS\s*\(",
            RegexOptions.IgnoreCase);

        // For "WITH c (a, [b]) AS (SELECT ..." the definitions text is "c (a, [b]) AS (", giving
        // CTE c with columns a and b.
        foreach (Match m in cteDefRegex.Matches(cteDefs))
        {
            if (!m.Success) continue;

            string cteName = m.Groups[1].Value.Trim().Trim('[', ']', '"');
            string? columnsRaw = m.Groups[2].Success ? m.Groups[2].Value.Trim() : null;

            if (string.IsNullOrWhiteSpace(cteName) || IsKeyword(cteName))
                continue;

            List<string>? columns = null;
            if (!string.IsNullOrWhiteSpace(columnsRaw))
            {
                columns = columnsRaw!.Split(',')
                                   .Select(c => c.Trim().Trim('[', ']', '"'))
                                   .Where(c => !string.IsNullOrWhiteSpace(c))
                                   .ToList();
                // A list with no usable names, such as "()" or "(,)", leaves ExposedColumns null
                // rather than empty.
                if (columns.Count == 0)
                    columns = null;
            }

            // Avoid adding duplicates
            if (!tables.Any(t => t.Name == cteName && t.SourceType == TableSourceType.CommonTableExpression))
            {
                // A CTE name already recorded is not added again, whatever its column list.
                tables.Add(new TableReference
                {
                    Name = cteName,
                    SourceType = TableSourceType.CommonTableExpression,
                    ExposedColumns = columns
                });
            }
        }
    }

    /// <summary>
    /// Compares the whole text, upper-cased invariantly, against a fixed list, so "where" is a
    /// keyword but a dotted name such as "dbo.Where" is not.
    /// </summary>
    private static bool IsKeyword(string text)
    {
        // Make sure we don't capture keywords as table names
        string upper = text.ToUpperInvariant();
        return upper is "WHERE" or "ORDER" or "GROUP" or "JOIN" or "INNER" or "LEFT" or "RIGHT" or "OUTER" or "CROSS" or "FULL"
            or "APPLY" or "ON" or "AS" or "SELECT" or "FROM" or "AND" or "OR" or "HAVING"
            or "VALUES" or "INSERT" or "UPDATE" or "DELETE" or "MERGE" or "WITH" or "SET"
            or "UNION" or "EXCEPT" or "INTERSECT";
    }
}
