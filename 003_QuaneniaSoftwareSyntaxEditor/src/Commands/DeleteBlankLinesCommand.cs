using System;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Forms;
using QuaneniaSoftware.Drawing;

#nullable disable
namespace QuaneniaSoftware.SyntaxEditor.Commands
{
    /// <summary>
    /// Represents the command that deletes the blank lines from the selected lines, or around the current line.
    /// </summary>
    public class DeleteBlankLinesCommand : EditCommand
    {
        /// <summary>
        /// Performs actions when the command is executed.
        /// </summary>
        /// <param name="context">An <see cref="EditCommandContext"/> that provides information and utility methods used during execution of the command.</param>
        public override void Execute(EditCommandContext context)
        {
            context.View.Focus();
            int firstLine = context.Selection.FirstEditPosition.Line;
            int lastLine = context.Selection.LastEditPosition.Line;

            // Is there a selection?
            if (context.Selection.Length == 0)
            {
                DisplayLine displayLine = context.View.CurrentDisplayLine;

                // Delete the blank line if the current line is blank
                if (displayLine.Text.Trim().Length == 0)
                {
                    // Ignore if last line
                    if (displayLine.Index < context.View.DisplayLines.Count - 1)
                        context.Document.DeleteText(DocumentModificationType.Delete, displayLine.StartOffset, displayLine.Length + 1, DocumentModificationOptions.CheckReadOnly, new WeakReference(context.View));
                    return;
                }

                // Search backwards for a non-blank line
                int lineIndex = displayLine.Index - 1;
                // With the caret on a non-blank line, the run of blank lines directly above it is
                // targeted; for blank lines 3 and 4 above line 5, firstLine is 3 and lastLine is
                // 4.
                for (; lineIndex >= 0; lineIndex--)
                {
                    if (context.View.DisplayLines[lineIndex].Text.Trim().Length > 0)
                        break;
                }
                firstLine = lineIndex + 1;
                lastLine = displayLine.Index - 1;
                // No blank line directly above the caret line.
                if (firstLine > lastLine)
                    return;
            }

            // Get the text range of interest
            TextRange textRange = new TextRange(
                context.View.DisplayLines[firstLine].StartOffset,
                context.View.DisplayLines[lastLine].EndOffset + (lastLine < context.View.DisplayLines.Count - 1 ? 1 : 0));
            if (textRange.IsZeroLength)
                return;

            // Perform the operation
            string s = context.Document.GetSubstring(textRange);
            // Returns false when nothing changed, so no empty modification is made.
            if (!StringUtils.DeleteBlankLines(ref s))
                return;

            // Replace the text
            context.Document.ReplaceText(DocumentModificationType.Delete, textRange.StartOffset, textRange.Length, s, DocumentModificationOptions.CheckReadOnly, new WeakReference(context.View));
        }
    }
}
