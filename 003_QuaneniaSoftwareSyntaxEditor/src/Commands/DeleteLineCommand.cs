using System;
using System.Linq.Expressions;
using System.Windows.Forms;
using QuaneniaSoftware.Drawing;

#nullable disable
namespace QuaneniaSoftware.SyntaxEditor.Commands
{
    /// <summary>
    /// Represents the command that deletes a line of text within an <see cref="SyntaxEditor"/> object.
    /// </summary>
    public class DeleteLineCommand : EditCommand
    {
        /// <summary>
        /// Performs actions when the command is executed.
        /// </summary>
        /// <param name="context">An <see cref="EditCommandContext"/> that provides information and utility methods used during execution of the command.</param>
        public override void Execute(EditCommandContext context)
        {
            context.View.Focus();
            // Covers every display line the selection touches, plus the line break after the last
            // one unless it is the final display line.
            TextRange textRange = new TextRange(
                context.View.DisplayLines[context.Selection.FirstEditPosition.Line].StartOffset,
                context.View.DisplayLines[context.Selection.LastEditPosition.Line].EndOffset + (context.Selection.LastEditPosition.Line < context.View.DisplayLines.Count - 1 ? 1 : 0));
            // An empty final display line with no line break leaves nothing to delete.
            if (textRange.IsZeroLength)
                return;
            context.Document.DeleteText(DocumentModificationType.Delete, textRange.StartOffset, textRange.Length, DocumentModificationOptions.CheckReadOnly, new WeakReference(context.View));
        }
    }
}
