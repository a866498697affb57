using System.Linq.Expressions;
using System.Windows.Forms;
using QuaneniaSoftware.Drawing;

#nullable disable
namespace QuaneniaSoftware.SyntaxEditor.Commands
{
    /// <summary>
    /// Represents the command that converts spaces to tabs in all selected lines, or the current line.
    /// </summary>
    public class ConvertSpacesToTabsCommand : EditCommand
    {
        /// <summary>
        /// Performs actions when the command is executed.
        /// </summary>
        /// <param name="context">An <see cref="EditCommandContext"/> that provides information and utility methods used during execution of the command.</param>
        public override void Execute(EditCommandContext context)
        {
            // With no selection the current display line is converted; an empty line leaves
            // nothing to do.
            TextRange textRange = (context.Selection.Length > 0 ? context.Selection.TextRange.NormalizedTextRange : context.View.CurrentDisplayLine.TextRange);
            if (textRange.IsZeroLength)
                return;

            try
            {
                context.Selection.SuspendEvents();
                context.Selection.SelectRange(textRange);
                // Line ends are read as "\n"; SelectInsertedText leaves the converted text
                // selected afterwards.
                context.View.ReplaceSelectedText(DocumentModificationType.ConvertSpacesToTabs, StringUtils.ConvertSpacesToTabs(
                    context.Document.GetSubstring(textRange, LineTerminator.Newline), context.Document.TabSize, false),
                    DocumentModificationOptions.CheckReadOnly | DocumentModificationOptions.SelectInsertedText);
            }
            finally
            {
                context.Selection.ResumeEvents();
            }
        }
    }
}
