/*
 * Finds backtick-fenced code blocks in Markdown-like text and reports each block's position,
 * content and language tag. ExtractFencedBlocks scans line by line, treating \n, \r\n or a lone \r
 * as a line end, and switches between looking for an opening fence and looking for its closing
 * fence. ExtractLanguage and StripLangPrefix reduce the opening line's info text to a single
 * language token. Results are yielded lazily, so nothing is scanned until the sequence is
 * enumerated.
 */
using System;
using System.Collections.Generic;

namespace LINQPad.UI.AI;

/// <summary>
/// Index and Length locate the block in the scanned text, Code is the text between the fences, and
/// Language may be empty.
/// </summary>
public sealed record FencedCodeBlock(int Index, int Length, string Code, string Language);

public static class FenceUtil
{
    /// <summary>
    /// strictMode requires fences to start at column 0 instead of after any spaces or tabs.
    /// allowUnclosedFences also yields a block that is still open at the end of the text. Null or
    /// empty text yields nothing.
    /// </summary>
    public static IEnumerable<FencedCodeBlock> ExtractFencedBlocks(string text, bool strictMode = false, bool allowUnclosedFences = false)
    {
        if (string.IsNullOrEmpty(text)) yield break;

        int len = text.Length;
        int lineStart = 0;
        bool inBlock = false;
        char fenceChar = '\0';
        int fenceCount = 0;
        int codeStart = 0;       // content start (after opening fence line)
        int blockStart = 0;      // opening fence start (with indentation)
        string language = string.Empty;

        // The <= lets a final empty line after a trailing newline still be visited before the
        // break below.
        while (lineStart <= len)
        {
            int lineEnd = lineStart;
            while (lineEnd < len && text[lineEnd] != '\n' && text[lineEnd] != '\r') lineEnd++;

            int newlineLen = 0;
            if (lineEnd < len)
            {
                if (text[lineEnd] == '\r')
                    newlineLen = (lineEnd + 1 < len && text[lineEnd + 1] == '\n') ? 2 : 1;
                else
                {
                    newlineLen = 1; // '\n'
                }
            }

            // Opening fence?
            if (!inBlock)
            {
                int pos = lineStart;
                if (!strictMode)
                {
                    while (pos < lineEnd && (text[pos] == ' ' || text[pos] == '\t')) pos++;
                }

                if (pos < lineEnd)
                {
                    char ch = text[pos];
                    // Only backticks open a fence, and at least three are needed. The run length
                    // becomes the minimum a closing fence must reach, so a ``` line inside a ````
                    // block stays content.
                    if (ch == '`')
                    {
                        int p = pos;
                        int run = 0;
                        while (p < lineEnd && text[p] == ch) { p++; run++; }
                        if (run >= 3)
                        {
                            var info = text.AsSpan(p, lineEnd - p);
                            language = ExtractLanguage(info);

                            inBlock = true;
                            fenceChar = ch;
                            fenceCount = run;
                            blockStart = lineStart;
                            // Content begins after the opening line's newline, so Code never
                            // includes the fence line.
                            codeStart = lineEnd + newlineLen;

                            lineStart = lineEnd + newlineLen;
                            continue;
                        }
                    }
                }
            }
            else
            {
                int pos = lineStart;
                if (!strictMode)
                {
                    while (pos < lineEnd && (text[pos] == ' ' || text[pos] == '\t')) pos++;
                }

                if (pos < lineEnd && text[pos] == fenceChar)
                {
                    int p = pos;
                    int run = 0;
                    while (p < lineEnd && text[p] == fenceChar) { p++; run++; }

                    // A closing line needs the same character, a run at least as long as the
                    // opening one, and nothing after it but spaces or tabs; any other line is kept
                    // as content.
                    if (run >= fenceCount)
                    {
                        // Closing line policy: allow trailing whitespace only
                        bool onlyWs = true;
                        for (int x = p; x < lineEnd; x++)
                        {
                            char c = text[x];
                            if (c != ' ' && c != '\t') { onlyWs = false; break; }
                        }

                        if (onlyWs)
                        {
                            // Code runs up to the start of the closing line, so it keeps the
                            // newline before the fence, while Length covers everything from the
                            // opening fence line through the closing line's newline. Example:
                            // "```cs\nx\n```\n" gives Index 0, Length 12, Code "x\n" and Language
                            // "cs".
                            int codeEnd = lineStart; // content end at start of closing line
                            int contentLen = Math.Max(0, codeEnd - codeStart);
                            string code = contentLen > 0 ? text.Substring(codeStart, contentLen) : string.Empty;

                            int startOff = blockStart;
                            int length = Math.Max(0, (lineEnd + newlineLen) - blockStart);

                            yield return new FencedCodeBlock(startOff, length, code, language);

                            // reset
                            inBlock = false;
                            fenceChar = '\0';
                            fenceCount = 0;
                            blockStart = 0;
                            language = string.Empty;

                            lineStart = lineEnd + newlineLen;
                            continue;
                        }
                    }
                }
            }

            // Next line
            if (lineEnd >= len) break;
            lineStart = lineEnd + newlineLen;
        }

        // Unclosed block at EOF
        if (inBlock && allowUnclosedFences)
        {
            // For an unclosed block, Index and Length cover only the content from after the
            // opening line to the end of the text, not the fence line.
            int startOff = codeStart;
            int length = Math.Max(0, len - codeStart);
            string code = length > 0 ? text.Substring(startOff, length) : string.Empty;
            yield return new FencedCodeBlock(startOff, length, code, language);
        }
    }

    // Supports:
    // - Markdown: ```lang [meta]
    // - R Markdown: ```{r [options...]}
    // Extracts only leading language; ignores R Markdown options.
    private static string ExtractLanguage(ReadOnlySpan<char> info)
    {
        // Both ends are trimmed first. A brace form takes the token after '{' and an optional dot,
        // stopping at whitespace, '}' or ';', so "{r echo=FALSE}" gives "r". Otherwise the first
        // whitespace-delimited token is used, so "csharp title=x" gives "csharp".
        int a = 0;
        int b = info.Length - 1;

        // trim whitespace
        while (a <= b && char.IsWhiteSpace(info[a])) a++;
        while (b >= a && char.IsWhiteSpace(info[b])) b--;

        if (a > b) return string.Empty;

        // R Markdown: {r ...}
        if (info[a] == '{')
        {
            a++;
            while (a <= b && char.IsWhiteSpace(info[a])) a++;
            if (a > b) return string.Empty;

            // optional leading dot, e.g. {.r ...}
            if (info[a] == '.')
            {
                a++;
            }

            int start = a;
            while (start <= b && !char.IsWhiteSpace(info[start]) && info[start] != '}' && info[start] != ';')
                start++;

            var lang = info[a..start];
            return StripLangPrefix(lang).Trim();
        }

        // Markdown: take first token until whitespace
        {
            int start = a;
            while (start <= b && !char.IsWhiteSpace(info[start])) start++;
            var lang = info[a..start];
            return StripLangPrefix(lang).Trim();
        }
    }

    /// <summary>
    /// Prefix checks ignore case but the remainder keeps its case, so "Language=CSharp" gives
    /// "CSharp". A lone "." is returned unchanged because a dot is only stripped from longer
    /// tokens.
    /// </summary>
    private static string StripLangPrefix(ReadOnlySpan<char> token)
    {
        // handle forms like "lang=csharp", "language=csharp", "lang:csharp"
        if (StartsWithIgnoreCase(token, "lang=")) return token.Slice(5).ToString();
        if (StartsWithIgnoreCase(token, "language=")) return token.Slice(9).ToString();
        if (StartsWithIgnoreCase(token, "lang:")) return token.Slice(5).ToString();
        if (token.Length > 1 && token[0] == '.') return token.Slice(1).ToString(); // {.r}
        return token.ToString();
    }

    /// <summary>
    /// Compares character by character after ToLowerInvariant, and returns false when the span is
    /// shorter than the prefix.
    /// </summary>
    private static bool StartsWithIgnoreCase(ReadOnlySpan<char> span, string prefix)
    {
        if (span.Length < prefix.Length) return false;
        for (int i = 0; i < prefix.Length; i++)
        {
            char sc = span[i];
            char pc = prefix[i];
            if (char.ToLowerInvariant(sc) != char.ToLowerInvariant(pc)) return false;
        }
        return true;
    }
}
