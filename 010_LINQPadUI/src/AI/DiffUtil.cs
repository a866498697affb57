/*
 * Turns patch text and before/after text pairs into PatchOutput values that hold Edit lists, where
 * each Edit is a start line in the input, the removed lines and the inserted lines. ApplyPatch
 * cleans a diff with CleanDiff and passes it to the patcher. CompareText builds edits from
 * DiffHelper's line pieces. CombinePatches chains two single-file patches by re-diffing the first
 * input against the second output, through DiffLines, SplitLines and the LCS-based ComputeEdits.
 */
using DiffPlex.DiffBuilder.Model;
using LINQPad.ObjectGraph.Formatters;
using LINQPad.Patcher;
using ChangeType = DiffPlex.DiffBuilder.Model.ChangeType;

namespace LINQPad.UI.AI;

class DiffUtil
{
    /// <summary>
    /// The diff is cleaned first, and when no anchoringSource is given the source itself is passed
    /// as the anchor.
    /// </summary>
    public static PatchOutput ApplyPatch(string diff, string source, string? anchoringSource = null) =>
        Patcher.Patcher.Apply(CleanDiff(diff), source, anchoringSource ?? source);

    public static string CleanDiff(string diff)
    {
        // Removes special tokens and every U+FEFF byte-order-mark character, then trims trailing
        // newlines so the last line holds real text.
        diff = AIAgent.StripSpecialTokens(diff);
        diff = diff.Replace(char.ConvertFromUtf32(0xFEFF), "").TrimEnd('\r', '\n');

        // Trim off "*** End Patch"
        var lastLine = LastLine(diff);
        // LastLine is null for single-line text, so a one-line diff is never trimmed. Otherwise a
        // final line starting with *** is cut off, along with any whitespace that then ends the
        // text.
        if (lastLine?.StartsWith("***") == true)
            return diff[..^lastLine.Length].TrimEnd();

        return diff;
    }

    public static PatchOutput? CompareText(string before, string after)
    {
        List<Edit>? edits = null;
        List<string>? deleteBuffer = null, insertBuffer = null;
        int editStartLine = 0;

        // Flush is only called after the list and buffers are created below, which is why the
        // null-forgiving operators hold. editStartLine is left unchanged because the next change
        // resets it.
        void Flush()
        {
            if (deleteBuffer!.Count > 0 || insertBuffer!.Count > 0)
            {
                edits!.Add(new(editStartLine, deleteBuffer.ToArray(), insertBuffer!.ToArray(), 0));
                deleteBuffer.Clear();
                insertBuffer.Clear();
            }
        }

        var diffOption = true;
        var diffPieces = DiffHelper.BuildDiff(before, after, ref diffOption, out var isFullDiff);
        
        // A full diff gives a PatchOutput with no edits at all, carrying only the before and after
        // texts.
        if (isFullDiff)
            return new PatchOutput(new PatchOutputFile("", 0, Array.Empty<Edit>(), "", before, after, Array.Empty<PatchError>()));
        
        // Split into lines for building edits
        var oldLines = before.Replace("\r\n", "\n").Split('\n');
        var newLines = after.Replace("\r\n", "\n").Split('\n');
        
        if (diffPieces is null)
            return new PatchOutput(new PatchOutputFile("", 0, new[] { new Edit(0, oldLines, newLines, 0) }, before, before, after, Array.Empty<PatchError>()));
        
        edits = new List<Edit>();
        var oldLineNum = 0;
        var newLineNum = 0;
        deleteBuffer = new List<string>();
        insertBuffer = new List<string>();
        editStartLine = 0; // Line in INPUT where current boundary block started

        // Pieces are walked in order with separate old and new line counters. Consecutive changed
        // pieces collect in the buffers and become one Edit, anchored at the old line where the
        // run began, once an unchanged piece or the end is reached.
        foreach (var piece in diffPieces)
        {
            switch (piece.Type)
            {
                // Flush pending work before unchanged piece and advance line counters
                case ChangeType.Unchanged:
                    Flush();
                    oldLineNum++;
                    newLineNum++;
                    break;
                
                // Only add to delete buffer, we'll not insert here, because differences inside block boundary are stored as inline text in piece
                case ChangeType.Deleted:
                    if (deleteBuffer.Count == 0 && insertBuffer.Count == 0)
                        editStartLine = oldLineNum;
                    deleteBuffer.Add(piece.Text ?? "");
                    oldLineNum++;
                    break;
                
                // Only add to insert buffer, we'll not delete here, because differences inside block boundary are stored as inline text in piece
                case ChangeType.Inserted:
                    if (deleteBuffer.Count == 0 && insertBuffer.Count == 0)
                        editStartLine = oldLineNum;
                    insertBuffer.Add(piece.Text ?? "");
                    newLineNum++;
                    break;
                
                // Add to delete and insert buffer, because differences inside block boundary are stored as inline text in piece
                case ChangeType.Modified:
                    if (deleteBuffer.Count == 0 && insertBuffer.Count == 0)
                        editStartLine = oldLineNum;
                    // The deleted side is taken from the split input at the current old line, so
                    // the pieces must count lines the same way that splitting before on newlines
                    // does.
                    deleteBuffer.Add(oldLines[oldLineNum]); // Use the text from oldLines
                    insertBuffer.Add(piece.Text ?? "");
                    oldLineNum++;
                    newLineNum++;
                    break;
            }
        }

        // Flush any remaining changes
        Flush();
        return new PatchOutput(new PatchOutputFile("", 0, edits.ToArray(), "", before, after, Array.Empty<PatchError>()));
    }
    
    public static PatchOutput? CombinePatches(PatchOutput patch1, PatchOutput patch2)
    {
        if (patch1.Files.Length == 0 || patch2.Files.Length == 0)
            return null;
        
        // Either patch lacking a file or carrying errors gives null.
        if (patch1.Files[0].Errors.Length != 0 || patch2.Files[0].Errors.Length != 0)
            return null;

        var first = patch1.Files[0];
        var second = patch2.Files[0];
        
        // Create a single diff from the first patch's input to the second patch's output
        var outputEdits = DiffLines(first.InputFullText, second.OutputFullText);

        return new PatchOutput(new PatchOutputFile(first.Key, first.Fuzz, outputEdits.ToArray(), first.InputSelectedText, first.InputFullText, second.OutputFullText, Array.Empty<PatchError>()));
    }

    internal static string? LastLine(string s)
    {
        // Returns the text after the final '\n', so "a\n*** End Patch" gives "*** End Patch";
        // returns null when there is no newline.
        var i = s.LastIndexOf('\n');
        return i == -1 ? null : s[(i + 1)..];
    }

    internal static IEnumerable<Edit> DiffLines(string oldText, string newText)
    {
        var oldLines = SplitLines(oldText);
        var newLines = SplitLines(newText);
        return ComputeEdits(oldLines, newLines);
    }

    /// <summary>
    /// Only CRLF is normalized, and a trailing newline yields a final empty element: "a\nb\n" gives
    /// a, b and an empty string.
    /// </summary>
    internal static string[] SplitLines(string text) => text.Replace("\r\n", "\n").Split('\n');

    internal static IEnumerable<Edit> ComputeEdits(IReadOnlyList<string> oldLines, IReadOnlyList<string> newLines)
    {
        var edits = new List<Edit>();
        int oldCount = oldLines.Count;
        int newCount = newLines.Count;

        // Longest common subsequence lengths of the suffixes
        var lcs = new int[oldCount + 1, newCount + 1];
        for (int i = oldCount - 1; i >= 0; i--)
            for (int j = newCount - 1; j >= 0; j--)
                lcs[i, j] = oldLines[i] == newLines[j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);

        int oldIndex = 0;
        int newIndex = 0;
        List<string>? del = null, ins = null;
        int blockStart = 0;

        void Flush()
        {
            if (del is { Count: > 0 } || ins is { Count: > 0 })
            {
                edits.Add(new Edit(blockStart, del?.ToArray() ?? Array.Empty<string>(), ins?.ToArray() ?? Array.Empty<string>(), 0));
                del = null;
                ins = null;
            }
        }

        while (oldIndex < oldCount || newIndex < newCount)
        {
            // Equal lines close any open block; otherwise a block opens at the current old index
            // and collects lines until the next match.
            if (oldIndex < oldCount && newIndex < newCount && oldLines[oldIndex] == newLines[newIndex])
            {
                Flush();
                oldIndex++;
                newIndex++;
            }
            else
            {
                if (del == null && ins == null)
                {
                    del = new List<string>();
                    ins = new List<string>();
                    blockStart = oldIndex;
                }

                if (newIndex < newCount && (oldIndex == oldCount || lcs[oldIndex, newIndex + 1] >= lcs[oldIndex + 1, newIndex]))
                {
                    ins!.Add(newLines[newIndex]);
                    newIndex++;
                }
                else if (oldIndex < oldCount)
                {
                    del!.Add(oldLines[oldIndex]);
                    oldIndex++;
                }
            }
        }

        Flush();
        return edits;
    }
}
