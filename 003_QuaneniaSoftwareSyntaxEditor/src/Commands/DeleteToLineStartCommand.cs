using System;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Forms;
using QuaneniaSoftware.Drawing;

#nullable disable
namespace QuaneniaSoftware.SyntaxEditor.Commands
{
    /// <summary>
    /// Represents the command that deletes to line start within an <see cref="SyntaxEditor"/> object.
    /// </summary>
    public class DeleteToLineStartCommand : EditCommand
    {
        /// <summary>
        /// Performs actions when the command is executed.
        /// </summary>
        /// <param name="context">An <see cref="EditCommandContext"/> that provides information and utility methods used during execution of the command.</param>
        public override void Execute(EditCommandContext context)
        {
            context.View.Focus();
            // The union covers the selection and the caret line's start, so deletion runs from the
            // line start to the selection end.
            TextRange textRange = TextRange.Union(context.Selection.TextRange, new TextRange(context.View.CurrentDisplayLine.StartOffset));
            textRange.Normalize();
            if (textRange.IsZeroLength)
                return;
            context.Document.DeleteText(DocumentModificationType.Delete, textRange.StartOffset, textRange.Length, DocumentModificationOptions.CheckReadOnly, new WeakReference(context.View));
        }
    }
}
