using System;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Forms;
using QuaneniaSoftware.Drawing;

#nullable disable
namespace QuaneniaSoftware.SyntaxEditor.Commands
{
    /// <summary>
    /// Represents the command that backspaces to the previous word within an <see cref="SyntaxEditor"/> object.
    /// </summary>
    public class BackspaceToPreviousWordCommand : EditCommand
    {
        /// <summary>
        /// Performs actions when the command is executed.
        /// </summary>
        /// <param name="context">An <see cref="EditCommandContext"/> that provides information and utility methods used during execution of the command.</param>
        public override void Execute(EditCommandContext context)
        {
            context.View.Focus();
            TextRange textRange = context.Selection.TextRange.NormalizedTextRange;

            // Forward to ReplaceSelectedText if there's a selection
            if (textRange.Length > 0)
            {
                // For each line of the selection whose range doesn't start at column 0, the start
                // is pulled back to the previous word start found by the language's word break
                // finder.
                context.View.ReplaceSelectedText(DocumentModificationType.Delete, string.Empty, DocumentModificationOptions.CheckReadOnly, (displayLineIndex, characterRange) =>
                    {
                        if (characterRange.Min > 0)
                        {
                            DisplayLineLayout layout = context.View.DisplayLines.GetLayout(displayLineIndex);
                            if (layout != null)
                            {
                                int offset = layout[characterRange.Min].Offset;
                                int newOffset = context.SyntaxEditor.Document.Language.WordBreakFinder.FindPreviousWordStart(
                                    context.SyntaxEditor.Document, offset);
                                // The new document offset is mapped back to a column on the same
                                // display line.
                                characterRange = new QuaneniaSoftware.Drawing.Range(layout.IndexOfOffset(newOffset), characterRange.Max);
                            }
                        }

                        return characterRange;
                    });
                return;
            }
            // If there's a non-collapsed selection, just collapse it
            else if (!context.Selection.IsZeroLength)
            {
                context.Selection.StartEditPosition = context.Selection.FirstEditPosition;
                return;
            }
            // If after a virtual line, go before the line
            else if (context.View.DisplayLines.IsVirtualLine(context.Selection.EndEditPosition.Line))
            {
                // A virtual line holds no text, so the caret is only moved to column 0 of that
                // line.
                context.Selection.StartEditPosition = new EditPosition(context.Selection.EndEditPosition.Line, 0);
                return;
            }
            // If backspacing at the document start, ignore the command
            else if (textRange.EndOffset == 0)
            {
                return;
            }

            // Backspace
            int previousWordStartOffset = context.View.FindPreviousWordStart();
            // Deletes from the previous word start up to the caret, which also removes any
            // whitespace between them.
            context.Document.DeleteText(DocumentModificationType.Delete, previousWordStartOffset, textRange.EndOffset - previousWordStartOffset, DocumentModificationOptions.CheckReadOnly, new WeakReference(context.View));
        }
    }
}
