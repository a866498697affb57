using System;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Forms;
using QuaneniaSoftware.Drawing;

#nullable disable
namespace QuaneniaSoftware.SyntaxEditor.Commands
{
    /// <summary>
    /// Represents the command that backspaces text within an <see cref="SyntaxEditor"/> object.
    /// </summary>
    public class BackspaceCommand : EditCommand
    {
        /// <summary>
        /// Performs actions when the command is executed.
        /// </summary>
        /// <param name="context">An <see cref="EditCommandContext"/> that provides information and utility methods used during execution of the command.</param>
        public override void Execute(EditCommandContext context)
        {
            context.View.Focus();
            // The range is normalized so the length and end offset tests below work whichever way
            // the selection was made.
            TextRange textRange = context.Selection.TextRange.NormalizedTextRange;

            // Forward to ReplaceSelectedText if there's a selection
            if (textRange.Length > 0)
            {
                // The callback runs once per affected display line; an empty per-line range is
                // widened one column left so each line of a block selection loses a character.
                context.View.ReplaceSelectedText(DocumentModificationType.Delete, string.Empty, DocumentModificationOptions.CheckReadOnly, (displayLineIndex, characterRange) =>
                    {
                        if ((characterRange.Length == 0) && (characterRange.Min > 0))
                            characterRange = new QuaneniaSoftware.Drawing.Range(characterRange.Min - 1, characterRange.Max);

                        return characterRange;
                    });
                return;
            }
            // If there's a non-collapsed selection, just collapse it
            else if (!context.Selection.IsZeroLength)
            {
                // Reached when the selection has no text length but still spans edit positions,
                // which happens in virtual space; it is collapsed to its first position without
                // editing.
                context.Selection.StartEditPosition = context.Selection.FirstEditPosition;
                return;
            }
            // If backspacing at the document start, ignore the command
            else if (textRange.EndOffset == 0)
            {
                return;
            }

            // Check for virtual characters before the last position
            string virtualCharFillString = context.View.GetVirtualCharFillString(context.Selection.EndEditPosition, true);

            // If we have virtual characters before us, just get rid of them
            if (virtualCharFillString != string.Empty)
            {
                var displayLines = context.View.DisplayLines;
                var startEditPosition = context.Selection.StartEditPosition;
                DisplayLineLayout layout = displayLines.GetLayout(startEditPosition.Line);
                // In virtual space the caret moves left by a tab width or by one column, but never
                // left of the line's real end (layout.Count).
                context.Selection.StartEditPosition = new EditPosition(
                    context.Selection.StartEditPosition.Line, 
                    Math.Max(layout.Count, context.Selection.StartEditPosition.Character - (virtualCharFillString.EndsWith("\t") ? context.Document.TabSize : 1)));
            }
            // Otherwise delete backwards
            else
            {
                // Determine the size of the surrogate pair if needed
                int characterLength = 1;
                // When the previous character is a low surrogate, both halves of the pair are
                // removed so no lone surrogate is left.
                if ((textRange.EndOffset - characterLength > 0) && (Char.IsLowSurrogate(context.Document[textRange.EndOffset - characterLength])))
                    characterLength++;

                // Delete backwards
                context.Document.DeleteText(DocumentModificationType.Delete, textRange.EndOffset - characterLength, characterLength, DocumentModificationOptions.CheckReadOnly, new WeakReference(context.View));
            }
        }
    }
}
