/*
 * Comments out the lines covered by the selection ranges by placing the delimiter at the smallest
 * indent among non-blank lines, so the delimiters line up in one column and deeper indentation is
 * kept after them. All edits go into one text change. Uncommenting is handed to the library's
 * line-based commenter with the same delimiter.
 */
using QuaneniaSoftware.Text;
using System;
using System.Linq;


namespace LINQPad.UI.Lexers;

class SmartLineBasedLineCommenter : ILineCommenter
{
	public string Delimiter { get; set; } = "//";

	public SmartLineBasedLineCommenter (string delimiter) => Delimiter = delimiter;

	public void Comment (ITextSnapshot snapshot, ITextPositionRangeCollection positionRanges, ITextChangeOptions options)
	{
		if (snapshot == null)
			throw new ArgumentNullException("snapshot");
		if (options == null)
			throw new ArgumentNullException("options");

		if (string.IsNullOrEmpty(Delimiter))
			return;

		var firstLineNumber = positionRanges.Min(pr => pr.FirstPosition.Line);
		var lastLineNumber = positionRanges.Max(pr => pr.LastPosition.Line - (pr.LastPosition.Character == 0 ? 1 : 0));

		// Keeps at least one line when the computed span is empty or reversed.
		var lineCount = Math.Max(1, lastLineNumber - firstLineNumber + 1);
		var lines = Enumerable.Range(firstLineNumber, lineCount).Select(i => snapshot.Lines[i]).ToArray();
		// Blank lines are ignored, and if every line is blank the indent is 0.
		var minIndent = lines.Where (l => l.FirstNonWhitespaceCharacterOffset < l.EndOffset).Min (l => (int?) l.IndentAmount) ?? 0;

		// With tabs kept, an indent of 6 and tab size 4 gives one tab plus two spaces.
		var indStr = snapshot.Document.AutoConvertTabsToSpaces
			? (new string(' ', minIndent))
			: (new string('\t', minIndent / snapshot.Document.TabSize) + new string (' ', minIndent % snapshot.Document.TabSize))
		;

		options.OffsetDelta = TextChangeOffsetDelta.SequentialOnly;
		ITextChange change = snapshot.CreateTextChange(TextChangeTypes.CommentLines, options);

		foreach (var line in lines)
		{
			if (line.FirstNonWhitespaceCharacterOffset >= line.EndOffset)  // Only comment lines with content
				continue;

			// The line already starts with the shared indent, so the delimiter is inserted right
			// after it.
			if (line.Text.StartsWith(indStr, StringComparison.OrdinalIgnoreCase))
				change.ReplaceText(line.StartOffset, indStr.Length, indStr + Delimiter);
			else
			{
				// Otherwise the leading whitespace is rebuilt: for an indent of 8 and a minimum of
				// 4, the result is the shared indent, the delimiter, then 4 columns.
				var restInd = line.IndentAmount - minIndent;
				var restIndStr = snapshot.Document.AutoConvertTabsToSpaces
					? new string (' ', restInd)
					: (new string ('\t', restInd / snapshot.Document.TabSize) + new string (' ', restInd % snapshot.Document.TabSize))
				;
				change.ReplaceText(line.StartOffset, line.FirstNonWhitespaceCharacterOffset - line.StartOffset, indStr + Delimiter + restIndStr);
			}
		}

		// The ranges expand over text inserted at either edge, so the selection covers the new
		// delimiters.
		change.Apply(positionRanges, TextRangeTrackingModes.ExpandBothEdges);
	}

	public void Uncomment(ITextSnapshot snapshot, ITextPositionRangeCollection positionRanges, ITextChangeOptions options)
	{
		new QuaneniaSoftware.Text.Implementation.LineBasedLineCommenter { StartDelimiter = Delimiter }.Uncomment (snapshot, positionRanges, options);
	}
}
