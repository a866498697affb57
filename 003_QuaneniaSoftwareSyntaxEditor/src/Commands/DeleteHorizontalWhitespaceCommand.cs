using System;
using System.Linq.Expressions;
using System.Windows.Forms;
using QuaneniaSoftware.Drawing;

#nullable disable
namespace QuaneniaSoftware.SyntaxEditor.Commands
{
    /// <summary>
    /// Represents the command that deletes horizontal whitespace within an <see cref="SyntaxEditor"/> object.
    /// </summary>
    public class DeleteHorizontalWhitespaceCommand : EditCommand
    {
        /// <summary>
        /// Performs actions when the command is executed.
        /// </summary>
        /// <param name="context">An <see cref="EditCommandContext"/> that provides information and utility methods used during execution of the command.</param>
        public override void Execute(EditCommandContext context)
        {
            context.View.Focus();

            // If there's a selection, delete the horizontal white space within the selection
            if (context.Selection.Length > 0)
            {
                try
                {
                    context.Selection.SuspendEvents();
                    string text = StringUtils.DeleteHorizontalWhitespace(context.View.SelectedText);
                    var editPosition = context.Selection.FirstEditPosition;
                    var selectionMode = context.Selection.Mode;
                    if (context.View.ReplaceSelectedText(DocumentModificationType.Delete, text, DocumentModificationOptions.CheckReadOnly))
                        context.Selection.SelectRange(editPosition, context.Selection.EndEditPosition, selectionMode);
                }
                finally
                {
                    context.Selection.ResumeEvents();
                }
            }
            // Otherwise, if there's no selection, delete the horizontal white space before and after the cursor, within the respective document line
            else
            {
                // Determine white space range before the cursor
                int startOffset = context.Selection.EndOffset;
                int endOffset = startOffset;
                TextStream textStream = context.Document.GetTextStream(startOffset);
                while (!textStream.IsAtDocumentLineStart)
                {
                    if (!Char.IsWhiteSpace(textStream.PeekCharacterReverse()))
                        break;
                    textStream.ReadCharacterReverse();
                    startOffset = textStream.Offset;
                }
                bool atLineStart = textStream.IsAtDocumentLineStart;

                // Determine white space range after the cursor
                textStream.Offset = endOffset;
                while (!textStream.IsAtDocumentLineEnd)
                {
                    if (!Char.IsWhiteSpace(textStream.PeekCharacter()))
                        break;
                    textStream.ReadCharacter();
                    endOffset = textStream.Offset;
                }
                bool atLineEnd = textStream.IsAtDocumentLineEnd;

                // Delete white space (if there is any)
                if (startOffset < endOffset)
                {
                    // Whitespace touching the line start or end is removed entirely.
                    if (atLineStart | atLineEnd)
                    {
                        TextRange textRange = new TextRange(startOffset, endOffset);
                        // Read-only text is checked here, so the delete itself is made without
                        // CheckReadOnly.
                        if (!context.Document.IsTextRangeReadOnly(textRange))
                            context.Document.DeleteText(DocumentModificationType.Delete, textRange.FirstOffset, textRange.AbsoluteLength, DocumentModificationOptions.None, new WeakReference(context.View));
                    }
                    else if (endOffset - startOffset > 1)
                    {
                        TextRange textRange = new TextRange(startOffset + 1, endOffset);
                        if (!context.Document.IsTextRangeReadOnly(textRange))
                            context.Document.DeleteText(DocumentModificationType.Delete, textRange.FirstOffset, textRange.AbsoluteLength, DocumentModificationOptions.None, new WeakReference(context.View));
                    }
                }
            }
        }
    }
}
