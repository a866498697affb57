using System;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Forms;
using QuaneniaSoftware.Drawing;

#nullable disable
namespace QuaneniaSoftware.SyntaxEditor.Commands
{
    /// <summary>
    /// Represents the command that deletes to line end within an <see cref="SyntaxEditor"/> object.
    /// </summary>
    public class DeleteToLineEndCommand : EditCommand
    {
        /// <summary>
        /// Performs actions when the command is executed.
        /// </summary>
        /// <param name="context">An <see cref="EditCommandContext"/> that provides information and utility methods used during execution of the command.</param>
        public override void Execute(EditCommandContext context)
        {
            context.View.Focus();
            // The union covers the selection and the caret line's end, so deletion runs from the
            // selection start to the line end, or further if the selection already reaches beyond
            // it.
            TextRange textRange = TextRange.Union(context.Selection.TextRange, new TextRange(context.View.CurrentDisplayLine.EndOffset));
            textRange.Normalize();
            if (textRange.IsZeroLength)
                return;
            context.Document.DeleteText(DocumentModificationType.Delete, textRange.StartOffset, textRange.Length, DocumentModificationOptions.CheckReadOnly, new WeakReference(context.View));
        }
    }
}
