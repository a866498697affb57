/*
 * Scans SQL text while tracking single- and double-quoted strings and parenthesis depth. Each
 * method runs its own independent pass and shares no state with the others. Doubled quote
 * characters are treated as one escaped pair and skipped. FindLastUnmatchedOpenParen scans
 * backwards, and ExtractInnermostContext uses it to isolate the text inside the innermost open
 * parenthesis. The remaining methods scan forwards from a given start.
 */
namespace SqlParser.Core;

/// <summary>
/// Scans SQL text while tracking string/parenthesis state.
/// Provides scanning helpers used by higher-level analysis.
/// </summary>
internal static class SqlStringScanner
{
    /// <summary>
    /// Simple case - just find the innermost unmatched open paren.
    /// Good for analyzing what kind of content we're in.
    /// </summary>
    public static int FindLastUnmatchedOpenParen(string text)
    {
        // Returns -1 for null or empty text and when every '(' is closed.
        if (string.IsNullOrEmpty(text)) return -1;

        var depth = 0;
        var inString = false;
        var stringChar = '\0';

        // The scan runs backwards from the end. A ')' raises depth and a '(' at depth zero is the
        // answer; for "f(a, g(b) c", the ')' of g(b) is cancelled by its '(' and index 1 is
        // returned.
        for (var i = text.Length - 1; i >= 0; i--)
        {
            var c = text[i];

            // Handle string boundaries - check for doubled quotes
            if (c == '\'' || c == '"')
            {
                // Check for doubled quote escape
                if (i > 0 && text[i - 1] == c)
                {
                    // Skip the doubled quote (escape sequence)
                    i--;
                    continue;
                }

                // Toggle string state
                if (inString && c == stringChar)
                    inString = false;
                else if (!inString)
                {
                    inString = true;
                    stringChar = c;
                }
                continue;
            }

            // Don't count parens inside strings
            if (inString) continue;

            // A '(' seen at positive depth closes a ')' found later in the text, so depth drops
            // back by one.
            if (c == '(') { if (depth == 0) return i; depth--; }
            else if (c == ')') depth++;
        }

        return -1;
    }

    /// <summary>
    /// Given an opening parenthesis position, find its matching close paren.
    /// Returns -1 if no matching close paren found.
    /// </summary>
    public static int FindMatchingCloseParen(string text, int openParenOffset)
    {
        // Returns -1 when the offset is out of range. The character at the offset is not checked
        // and is assumed to be the '('.
        if (string.IsNullOrEmpty(text) || openParenOffset < 0 || openParenOffset >= text.Length)
            return -1;

        var depth = 1;
        var inString = false;
        var stringChar = '\0';

        // Depth starts at 1 for the open paren; for "(a(b)c)" from 0, depth goes to 2 at index 2
        // and back to 1 at 4, and index 6 is returned.
        for (var i = openParenOffset + 1; i < text.Length; i++)
        {
            var c = text[i];

            // Handle string boundaries - check for doubled quotes
            if (c == '\'' || c == '"')
            {
                // Check for doubled quote escape
                if (i + 1 < text.Length && text[i + 1] == c)
                {
                    // Skip the doubled quote (escape sequence)
                    i++;
                    continue;
                }

                // Toggle string state
                if (inString && c == stringChar)
                    inString = false;
                else if (!inString)
                {
                    inString = true;
                    stringChar = c;
                }
                continue;
            }

            // Don't count parens inside strings
            if (inString) continue;

            switch (c)
            {
                case '(':
                    depth++;
                    break;
                case ')':
                    depth--;
                    if (depth == 0) return i;
                    break;
            }
        }

        return -1;
    }

    /// <summary>
    /// Check if searchChar appears at top level (depth=0) in text.
    /// Searchs the entire text, not just what's been tracked so far.
    /// </summary>
    public static bool ContainsAtTopLevel(string text, char searchChar)
    {
        // Returns false for null or empty text.
        if (string.IsNullOrEmpty(text)) return false;

        var depth = 0;
        var inString = false;
        var stringChar = '\0';

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];

            // Handle string boundaries - check for doubled quotes
            if (c == '\'' || c == '"')
            {
                // Check for doubled quote escape
                if (i + 1 < text.Length && text[i + 1] == c)
                {
                    // Skip the doubled quote (escape sequence)
                    i++;
                    continue;
                }

                // Toggle string state
                if (inString && c == stringChar)
                    inString = false;
                else if (!inString)
                {
                    inString = true;
                    stringChar = c;
                }
                continue;
            }

            // Don't count parens inside strings
            if (inString) continue;

            // Because of this switch and the quote branch above, a search for '(', ')' or a quote
            // character never returns true.
            switch (c)
            {
                case '(':
                    depth++;
                    break;
                case ')':
                    depth--;
                    break;
                default:
                    // A negative depth, left by a stray ')', is not zero, so matches after it are
                    // ignored.
                    if (c == searchChar && depth == 0) return true;
                    break;
            }
        }

        return false;
    }

    /// <summary>
    /// Extract the innermost context - the text in the innermost unmatched paren,
    /// or the full text if there is no unmatched paren.
    /// Text taken from inside a paren is trimmed of whitespace.
    /// </summary>
    public static string ExtractInnermostContext(string text)
    {
        // A null input returns an empty string; an empty input is returned as is.
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;

        var openParen = FindLastUnmatchedOpenParen(text);
        // When the unmatched '(' is the last character, nothing follows it, so the whole text is
        // returned; "SELECT (a, b" gives "a, b", but "SELECT (" gives "SELECT (".
        if (openParen >= 0 && openParen < text.Length - 1)
            return text[(openParen + 1)..].Trim();

        return text;
    }

    /// <summary>
    /// Check if a position is inside a string literal.
    /// </summary>
    public static bool IsInsideString(string text, int position)
    {
        // Position 0 and positions at or past the end always report false.
        if (string.IsNullOrEmpty(text) || position <= 0 || position >= text.Length)
            return false;

        var inString = false;
        var stringChar = '\0';

        // Only characters before the position are scanned; for "x = 'ab" at 7, the opening quote
        // leaves inString true.
        for (var i = 0; i < position; i++)
        {
            var c = text[i];

            if (c == '\'' || c == '"')
            {
                // Check for doubled quote escape
                if (i + 1 < text.Length && text[i + 1] == c)
                {
                    i++; // Skip the doubled quote
                    continue;
                }

                if (inString && c == stringChar)
                    inString = false;
                else if (!inString)
                {
                    inString = true;
                    stringChar = c;
                }
            }
        }

        return inString;
    }

}
