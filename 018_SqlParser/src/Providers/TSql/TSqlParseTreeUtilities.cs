/*
 * Small helpers over T-SQL names and parse trees: splitting a dotted, possibly bracketed name into
 * its parts, finding the query specification and select list of a query, and reading an alias or
 * a plain column name from a node.
 */
using Antlr4.Runtime;

namespace SqlParser.Providers.TSql;

internal static class TSqlParseTreeUtilities
{
    /// <summary>
    /// Splits "[Sales].[dbo].[Order Items]" into Sales, dbo, Order Items. Dots inside brackets or
    /// double quotes do not split; empty parts (as in "db..Orders") are kept out.
    /// </summary>
    public static string[] ParseFullTableName(string fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName))
            return [];

        var parts = new List<string>();
        var current = new System.Text.StringBuilder();
        var closing = '\0';
        for (var i = 0; i < fullName.Length; i++)
        {
            var c = fullName[i];
            if (closing != '\0')
            {
                if (c == closing)
                {
                    if (i + 1 < fullName.Length && fullName[i + 1] == closing)
                    {
                        current.Append(c);
                        i++;
                    }
                    else
                    {
                        closing = '\0';
                    }
                }
                else
                {
                    current.Append(c);
                }
            }
            else if (c == '[')
            {
                closing = ']';
            }
            else if (c == '"')
            {
                closing = '"';
            }
            else if (c == '.')
            {
                AddPart(parts, current);
            }
            else if (!char.IsWhiteSpace(c))
            {
                current.Append(c);
            }
        }
        AddPart(parts, current);
        return [.. parts];
    }

    public static ParserRuleContext? FindQuerySpecification(ParserRuleContext context)
        => FindFirst(context, "Query_specificationContext");

    public static ParserRuleContext? FindSelectList(ParserRuleContext querySpecification)
    {
        for (var i = 0; i < querySpecification.ChildCount; i++)
        {
            if (querySpecification.GetChild(i) is ParserRuleContext child && child.GetType().Name == "Select_listContext")
                return child;
        }
        return null;
    }

    /// <summary>The alias text of an alias node ("AS o" or "[o]" gives "o").</summary>
    public static string? ExtractAliasText(ParserRuleContext context)
    {
        var text = context.GetText();
        if (context.ChildCount > 1 && context.GetChild(0).GetText().Equals("AS", StringComparison.OrdinalIgnoreCase))
            text = text[2..];
        text = TSqlIdentifierHelper.StripBrackets(text);
        return string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>
    /// The column name of an expression that is a plain (possibly qualified) column, e.g. "o.[Name]"
    /// gives "Name"; null for anything else, such as a call or arithmetic.
    /// </summary>
    public static string? ExtractSimpleColumnName(ParserRuleContext context)
    {
        var text = context.GetText();
        if (string.IsNullOrEmpty(text) || text.StartsWith('@'))
            return null;

        var parts = ParseFullTableName(text);
        if (parts.Length == 0)
            return null;

        var last = parts[^1];
        return last.All(c => char.IsLetterOrDigit(c) || c == '_' || c == ' ' || c == '#' || c == '$') || text.EndsWith(']') || text.EndsWith('"')
            ? last
            : null;
    }

    private static ParserRuleContext? FindFirst(ParserRuleContext context, string typeName)
    {
        if (context.GetType().Name == typeName)
            return context;

        for (var i = 0; i < context.ChildCount; i++)
        {
            if (context.GetChild(i) is ParserRuleContext child && FindFirst(child, typeName) is { } found)
                return found;
        }
        return null;
    }

    private static void AddPart(List<string> parts, System.Text.StringBuilder current)
    {
        var part = current.ToString().Trim();
        if (part.Length > 0)
            parts.Add(part);
        current.Clear();
    }
}
