/*
 * Text-level helpers for C# query source: visits the preprocessor-style directive lines (#load, #r,
 * #define, #LINQPad...) that the program's scripts use, letting a callback replace each one.
 */
using System.Text;

namespace LINQPad.LanguageServices;

internal static class CSharpUtil
{
	/// <summary>A line of text with its offsets (EndOffset is where its line break starts, or the end of the text).</summary>
	public record LineInfo (string Line, int LineNumber, int StartOffset, int EndOffset);

	/// <summary>
	/// Calls visitor for each line whose first non-blank character is '#' (outside block comments and
	/// verbatim/raw strings), replacing the line by what it returns. Other lines are unchanged.
	/// </summary>
	public static string VisitDirectives (string text, Func<string, string> visitor) =>
		VisitDirectives (text, li => visitor (li.Line));

	public static string VisitDirectives (string text, Func<LineInfo, string> visitor)
	{
		if (string.IsNullOrEmpty (text)) return text ?? "";
		var result = new StringBuilder (text.Length);
		bool inBlockComment = false, inVerbatim = false, inRaw = false;
		int pos = 0, lineNumber = 0;

		while (pos <= text.Length)
		{
			int nl = text.IndexOf ('\n', pos);
			int end = nl < 0 ? text.Length : nl;
			// The line excludes its \r\n (or \n).
			int lineEnd = end > pos && text[end - 1] == '\r' ? end - 1 : end;
			string line = text.Substring (pos, lineEnd - pos);

			if (!inBlockComment && !inVerbatim && !inRaw && line.TrimStart().StartsWith ("#"))
				line = visitor (new LineInfo (line, lineNumber, pos, lineEnd)) ?? "";
			else
				Scan (line, ref inBlockComment, ref inVerbatim, ref inRaw);

			result.Append (line).Append (text, lineEnd, end - lineEnd);
			if (nl < 0) break;
			result.Append ('\n');
			pos = nl + 1;
			lineNumber++;
		}
		return result.ToString();
	}

	// Tracks whether a line leaves a block comment, verbatim string or raw string open.
	static void Scan (string line, ref bool inBlockComment, ref bool inVerbatim, ref bool inRaw)
	{
		for (int i = 0; i < line.Length; i++)
		{
			char c = line[i];
			char next = i + 1 < line.Length ? line[i + 1] : '\0';
			if (inBlockComment) { if (c == '*' && next == '/') { inBlockComment = false; i++; } continue; }
			if (inVerbatim) { if (c == '"') { if (next == '"') i++; else inVerbatim = false; } continue; }
			if (inRaw) { if (string.CompareOrdinal (line, i, "\"\"\"", 0, 3) == 0) { inRaw = false; i += 2; } continue; }
			if (c == '/' && next == '/') return;
			if (c == '/' && next == '*') { inBlockComment = true; i++; continue; }
			if (string.CompareOrdinal (line, i, "\"\"\"", 0, 3) == 0) { inRaw = true; i += 2; continue; }
			if ((c == '@' || c == '$') && (next == '"' || (next is '@' or '$' && i + 2 < line.Length && line[i + 2] == '"')))
			{
				if (c == '@' || next == '@') inVerbatim = true;
				i += next == '"' ? 1 : 2;
				if (!inVerbatim) SkipString (line, ref i);
				continue;
			}
			if (c == '"') { SkipString (line, ref i); continue; }
			if (c == '\'') { i++; if (i < line.Length && line[i] == '\\') i++; while (i < line.Length && line[i] != '\'') i++; }
		}
	}

	static void SkipString (string line, ref int i)
	{
		for (i++; i < line.Length; i++)
		{
			if (line[i] == '\\') { i++; continue; }
			if (line[i] == '"') return;
		}
	}
}
