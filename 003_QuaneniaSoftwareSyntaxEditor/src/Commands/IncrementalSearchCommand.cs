using System.Linq.Expressions;
using System.Windows.Forms;
using QuaneniaSoftware.Drawing;

#nullable disable
namespace QuaneniaSoftware.SyntaxEditor.Commands
{
    /// <summary>
    /// Represents the command that performs an incremental search within an <see cref="SyntaxEditor"/> object.
    /// </summary>
    public class IncrementalSearchCommand : EditCommand
    {
        /// <summary>
        /// Performs actions when the command is executed.
        /// </summary>
        /// <param name="context">An <see cref="EditCommandContext"/> that provides information and utility methods used during execution of the command.</param>
        public override void Execute(EditCommandContext context)
        {
            // The view is focused first so the incremental search takes keyboard input.
            context.View.Focus();
            context.View.FindReplace.IncrementalSearch.PerformSearch(false);
        }
    }
}
