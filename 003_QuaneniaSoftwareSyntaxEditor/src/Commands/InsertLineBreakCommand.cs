using System.Linq.Expressions;
using System.Windows.Forms;
using QuaneniaSoftware.Drawing;

#nullable disable
namespace QuaneniaSoftware.SyntaxEditor.Commands
{
    /// <summary>
    /// Represents the command that inserts a line break into an <see cref="SyntaxEditor"/> object.
    /// </summary>
    public class InsertLineBreakCommand : EditCommand
    {
        /// <summary>
        /// Performs actions when the command is executed.
        /// </summary>
        /// <param name="context">An <see cref="EditCommandContext"/> that provides information and utility methods used during execution of the command.</param>
        public override void Execute(EditCommandContext context)
        {
            context.View.Focus();
            // Replaces any selection with a line break; NoVirtualCharacterFill keeps virtual space
            // before the caret from being filled in.
            context.View.ReplaceSelectedText(DocumentModificationType.Enter, "\n", DocumentModificationOptions.CheckReadOnly | DocumentModificationOptions.NoVirtualCharacterFill);
        }
    }
}
