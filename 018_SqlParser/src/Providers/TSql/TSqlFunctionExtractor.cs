/*
 * Pulls a function's name, schema and database either from an ANTLR parse tree or from plain call
 * text. Both paths hand the name text to TSqlIdentifierHelper to split it into parts. The tree
 * search checks a node's direct children by their context class name before recursing into each
 * child in order, so a matching child wins over anything deeper.
 */
using Antlr4.Runtime;

namespace SqlParser.Providers.TSql;

/// <summary>
/// Extracts function context from ParserRuleContext nodes using parse tree traversal.
/// </summary>
/// <remarks>
/// <para>
/// Used for the word under cursor with schema resolution (SELECT dbo.MyFu| FROM...).
/// </para>
/// </remarks>
internal static class TSqlFunctionExtractor
{
    /// <summary>
    /// Extracts function schema and name from a function call context using parse tree traversal.
    /// Used for: SELECT dbo.MyFu| FROM ... (word under cursor with schema).
    /// </summary>
    /// <remarks>
    /// Recursively searches for Func_proc_name_schema or similar nodes that contain
    /// the function name. Returns (FunctionName, Schema, Database) tuple or null if not found.
    /// </remarks>
    public static (string FunctionName, string? Schema, string? Database)? ExtractFromFunctionCall(ParserRuleContext context)
    {
        // Look for function name nodes in the parse tree
        for (var i = 0; i < context.ChildCount; i++)
        {
            if (context.GetChild(i) is not ParserRuleContext child)
                continue;

            // Check for common ANTLR identifier patterns for functions
            var contextType = child.GetType().Name;
            // The class name is compared as a string, so any rule class whose name contains
            // func_proc_name, in any case, also qualifies.
            if (contextType == "Func_proc_name_schemaContext" ||
                contextType == "Func_proc_nameContext" ||
                contextType == "Full_table_nameContext" ||
                contextType == "Schema_object_nameContext" ||
                contextType.Contains("func_proc_name", StringComparison.OrdinalIgnoreCase))
            {
                var nameText = child.GetText();

                // Extract name before opening parenthesis (if any)
                var parenIdx = nameText.IndexOf('(');
                // Only a parenthesis after at least one character is cut, so "dbo.MyFunc(1)"
                // becomes "dbo.MyFunc". The first matching child ends the search even when its
                // text yields no parts, because ParseIdentifierParts then returns an empty name
                // rather than null.
                if (parenIdx > 0)
                {
                    nameText = nameText.Substring(0, parenIdx);
                }

                // Parse 3-part identifier
                return TSqlIdentifierHelper.ParseIdentifierParts(nameText);
            }
        }

        // Also check in grandchildren for nested function structures
        for (var i = 0; i < context.ChildCount; i++)
        {
            if (context.GetChild(i) is not ParserRuleContext child)
                continue;

            // Depth-first: the whole subtree of an earlier child is searched before any later
            // child.
            var result = ExtractFromFunctionCall(child);
            if (result is not null)
                return result;
        }

        return null;
    }

    /// <summary>
    /// Extracts function name and optional schema from a function call text (e.g., "dbo.MyFunc(1)").
    /// Does NOT work with tree nodes - works with textual representation only.
    /// </summary>
    /// <remarks>
    /// It handles basic function call syntax (func_proc_name, schema.func_proc_name, [bracketed].[names]).
    /// </remarks>
    public static (string FunctionName, string? Schema, string? Database)? ExtractFromText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // Find the opening parenthesis; a function name must precede it
        var parenIdx = text.IndexOf('(');
        // Zero also returns null, because a parenthesis at the very start leaves no name in front
        // of it.
        if (parenIdx <= 0)
        {
            // No parenthesis means this is likely just a function reference without call syntax
            return null;
        }

        // Extract the function name part (everything before the parenthesis)
        var nameText = text.Substring(0, parenIdx).Trim();
        // Parts come left to right, so the last one is the function. Text that splits into zero or
        // more than three parts returns null.
        var parts = TSqlIdentifierHelper.ParseMultiPartIdentifier(nameText);

        // Return based on number of parts
        return parts.Length switch
        {
            3 => (parts[2], parts[1], parts[0]), // database.schema.function
            2 => (parts[1], parts[0], null),     // schema.function
            1 => (parts[0], null, null),         // function
            _ => null
        };
    }
}
