using System;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Forms;
using QuaneniaSoftware.Drawing;

#nullable disable
namespace QuaneniaSoftware.SyntaxEditor.Commands
{
    /// <summary>
    /// Represents the command that deletes up to the next word within an <see cref="SyntaxEditor"/> object.
    /// </summary>
    public class DeleteToNextWordCommand : EditCommand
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
                // For each line whose range doesn't end in virtual space, the end is pushed out to
                // the next word start found by the language's word break finder.
                context.View.ReplaceSelectedText(DocumentModificationType.Delete, string.Empty, DocumentModificationOptions.CheckReadOnly, (displayLineIndex, characterRange) =>
                    {
                        if (!context.View.DisplayLines.IsVirtualLine(displayLineIndex))
                        {
                            DisplayLineLayout layout = context.View.DisplayLines.GetLayout(displayLineIndex);
                            if ((layout != null) && (!layout.IsVirtualChar(characterRange.Max)))
                            {
                                int offset = layout[characterRange.Max].Offset;
                                int newOffset = context.SyntaxEditor.Document.Language.WordBreakFinder.FindNextWordStart(
                                    context.SyntaxEditor.Document, offset);
                                characterRange = new QuaneniaSoftware.Drawing.Range(characterRange.Min, layout.IndexOfOffset(newOffset));
                            }
                        }

                        return characterRange;
                    });
                return;
            }
            // If there's a non-collapsed selection, just collapse it
            else if (!context.Selection.IsZeroLength)
            {
                // Reached when the selection has no text length but spans edit positions in
                // virtual space; it is collapsed without editing.
                context.Selection.StartEditPosition = context.Selection.FirstEditPosition;
                return;
            }
            // If deleting at the document end, ignore the command
            else if (textRange.EndOffset >= context.Document.Length)
            {
                return;
            }

            // Check for virtual characters occurring after the current edit position
            string virtualCharFillString = context.View.GetVirtualCharFillString(context.Selection.EndEditPosition, true);

            // Delete forwards
            int nextWordStartOffset = context.View.FindNextWordStart();
            // Deletes from the caret to the next word start, while virtual space before the caret
            // is filled in by the same replace.
            context.Document.ReplaceText(DocumentModificationType.Delete, textRange.EndOffset, nextWordStartOffset - textRange.EndOffset, virtualCharFillString, DocumentModificationOptions.CheckReadOnly, new WeakReference(context.View));
        }
    }
}
