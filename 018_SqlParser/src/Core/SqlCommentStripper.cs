/*
 * Blanks out SQL comments so that text scans do not read keywords, semicolons or parameters that
 * only appear inside them. Every comment character becomes a space (line breaks are kept), so the
 * result has the same length as the input and every offset still points at the same character.
 * String literals and quoted identifiers are copied unchanged, so "--" inside them is not a comment.
 */
namespace SqlParser.Core;

internal static class SqlCommentStripper
{
    public static string Strip(string sql)
    {
        if (string.IsNullOrEmpty(sql) || (!sql.Contains("--") && !sql.Contains("/*")))
            return sql;

        var chars = sql.ToCharArray();
        var i = 0;
        while (i < chars.Length)
        {
            var c = chars[i];
            var next = i + 1 < chars.Length ? chars[i + 1] : '\0';

            if (c == '\'' || c == '"' || c == '`' || c == '[')
            {
                // Quoted text runs to its closing quote; a doubled quote stays inside. An unclosed
                // quote runs to the end.
                var close = c == '[' ? ']' : c;
                i++;
                while (i < chars.Length)
                {
                    if (chars[i] == close)
                    {
                        if (i + 1 < chars.Length && chars[i + 1] == close)
                        {
                            i += 2;
                            continue;
                        }
                        break;
                    }
                    i++;
                }
                i++;
            }
            else if (c == '-' && next == '-')
            {
                while (i < chars.Length && chars[i] != '\n' && chars[i] != '\r')
                    chars[i++] = ' ';
            }
            else if (c == '/' && next == '*')
            {
                // Block comments nest, as in T-SQL and PostgreSQL; an unclosed one runs to the end.
                var depth = 0;
                while (i < chars.Length)
                {
                    if (chars[i] == '/' && i + 1 < chars.Length && chars[i + 1] == '*')
                    {
                        depth++;
                        chars[i++] = ' ';
                        chars[i++] = ' ';
                    }
                    else if (chars[i] == '*' && i + 1 < chars.Length && chars[i + 1] == '/')
                    {
                        depth--;
                        chars[i++] = ' ';
                        chars[i++] = ' ';
                        if (depth == 0)
                            break;
                    }
                    else
                    {
                        if (chars[i] != '\n' && chars[i] != '\r')
                            chars[i] = ' ';
                        i++;
                    }
                }
            }
            else
            {
                i++;
            }
        }

        return new string(chars);
    }
}
