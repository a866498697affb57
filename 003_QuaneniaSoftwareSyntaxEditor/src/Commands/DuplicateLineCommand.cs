using System.Linq.Expressions;
using System.Windows.Forms;
using QuaneniaSoftware.Drawing;

#nullable disable
namespace QuaneniaSoftware.SyntaxEditor.Commands
{
    /// <summary>
    /// Represents the command that duplicates the current line within an <see cref="SyntaxEditor"/> object.
    /// </summary>
    public class DuplicateLineCommand : EditCommand
    {
        /// <summary>
        /// Performs actions when the command is executed.
        /// </summary>
        /// <param name="context">An <see cref="EditCommandContext"/> that provides information and utility methods used during execution of the command.</param>
        public override void Execute(EditCommandContext context)
        {
            context.Selection.View.Focus();

            try
            {
                context.Selection.SuspendEvents();

                // Collapse the selection, move to the start of the line and insert a copy of the line there
                context.Selection.StartEditPosition = context.Selection.EndEditPosition;
                var editPosition = context.Selection.EndEditPosition;
                context.Selection.StartEditPosition = new EditPosition(editPosition.Line, 0);
                // After the copy is inserted above, the caret keeps its column on the original
                // text, which is now one line lower.
                if (context.View.ReplaceSelectedText(DocumentModificationType.DuplicateLine, context.View.CurrentDisplayLine.Text + "\r\n", DocumentModificationOptions.CheckReadOnly))
                    context.Selection.StartEditPosition = new EditPosition(editPosition.Line + 1, editPosition.Character);
            }
            finally
            {
                context.Selection.ResumeEvents();
            }
        }
    }
}
