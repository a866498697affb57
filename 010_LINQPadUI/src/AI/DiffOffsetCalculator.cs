/*
 * Maps line numbers in a patch's input text to the matching lines in its output text, using the
 * edits of the first file in a PatchOutput. The constructor sorts those edits by line and records
 * two things: the deleted line ranges and the running line-count shifts. TranslateLine then reads
 * those lists back for each query.
 */
using LINQPad.Patcher;

namespace LINQPad.UI.AI;

class DiffOffsetCalculator
{
    public readonly string NewSource;
    public readonly string? Error;
    
    /// <summary>
    /// Each entry pairs the input line just after an edit's deleted lines with the cumulative line
    /// shift from that line on.
    /// </summary>
    List<(int lineOffset, int column)> _offsets = new ();
    List<(int startLine, int endLine)> _deletedLines = new();

    public DiffOffsetCalculator(PatchOutput result)
    {
        // When there are no files, NewSource and Error both stay null.
        if (!result.Files.Any())
            return;
        
        var fixes = result.Files[0].Errors.Select(e => e.SuggestedFixYaml).Where(fix => !string.IsNullOrEmpty(fix)).ToArray();
        if (fixes.Length > 0) Error = string.Join("\n\n", fixes);

        if (result.Files[0].Edits.Length == 0)
        {
            NewSource = result.Files[0].InputFullText;
        }
        else
        {
            NewSource = result.Files[0].OutputFullText;
            var offset = 0;
            
            foreach (var e in result.Files[0].Edits.OrderBy(e => e.LineIndex))
            {
                if (e.DeleteLines.Length == 0 && e.InsertLines.Length == 0)
                    continue;
                
                if (e.DeleteLines.Length != 0)
                    _deletedLines.Add((e.LineIndex, e.LineIndex + e.DeleteLines.Length));

                offset += e.InsertLines.Length - e.DeleteLines.Length;
                _offsets.Add((e.LineIndex + e.DeleteLines.Length, offset));
            }   
        }
    }
    
    public int? TranslateLine(int originalLine)
    {
        if (_deletedLines.Any(d => originalLine >= d.startLine && originalLine < d.endLine))
            return null;
        return originalLine + _offsets.Where(o => o.lineOffset <= originalLine).Select(o => o.column).LastOrDefault();
    }

    object ToDump() => _offsets;
}
