using System;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Forms;
using QuaneniaSoftware.Drawing;

#nullable disable
namespace QuaneniaSoftware.SyntaxEditor.Commands
{
    /// <summary>
    /// Represents the command that deletes text within an <see cref="SyntaxEditor"/> object.
    /// </summary>
    public class DeleteCommand : EditCommand
    {
        /// <summary>
        /// Performs actions when the command is executed.
        /// </summary>
        /// <param name="context">An <see cref="EditCommandContext"/> that provides information and utility methods used during execution of the command.</param>
        public override void Execute(EditCommandContext context)
        {
            context.View.Focus();
            TextRange textRange = context.Selection.TextRange;

            // Forward to ReplaceSelectedText if there's a selection
            textRange = context.Selection.TextRange.NormalizedTextRange;
            // The callback runs per display line; an empty range on a real line is widened one
            // column right, unless that column is virtual, so each line of a block selection loses
            // a character.
            if (textRange.Length > 0)
            {
                context.View.ReplaceSelectedText(DocumentModificationType.Delete, string.Empty, DocumentModificationOptions.CheckReadOnly, (displayLineIndex, characterRange) =>
                    {
                        if ((characterRange.Length == 0) && (!context.View.DisplayLines.IsVirtualLine(displayLineIndex)))
                        {
                            DisplayLineLayout layout = context.View.DisplayLines.GetLayout(displayLineIndex);
                            if ((layout != null) && (!layout.IsVirtualChar(characterRange.Max)))
                                characterRange = new QuaneniaSoftware.Drawing.Range(characterRange.Min, characterRange.Max + 1);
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

            // Determine the size of the surrogate pair if needed
            int characterLength = 1;
            // A low surrogate after the current character means a pair, and both halves are
            // deleted together.
            if (Char.IsLowSurrogate(context.Document[textRange.EndOffset + characterLength]))
                characterLength++;

            // Delete forwards
            context.Document.ReplaceText(DocumentModificationType.Delete, textRange.EndOffset, characterLength, virtualCharFillString, DocumentModificationOptions.CheckReadOnly, new WeakReference(context.View));
        }
    }
}
