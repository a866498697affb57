using System.Linq.Expressions;
using System.Windows.Forms;
using QuaneniaSoftware.Drawing;

#nullable disable
namespace QuaneniaSoftware.SyntaxEditor.Commands
{
    /// <summary>
    /// Represents the command that runs the <see cref="SyntaxEditor.MacroRecording"/> object's last <see cref="MacroCommand"/> that was recorded or loaded but not played.
    /// </summary>
    public class RunMacroCommand : EditCommand
    {
        /// <summary>
        /// Gets whether this edit command can be recorded in a macro.
        /// </summary>
        public sealed override bool CanRecordInMacro
        {
            // Always false, so replaying the macro is never captured as a step of another
            // recording.
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Performs actions when the command is executed.
        /// </summary>
        /// <param name="context">An <see cref="EditCommandContext"/> that provides information and utility methods used during execution of the command.</param>
        public override void Execute(EditCommandContext context)
        {
            // Ignored while a recording is in progress or paused, so the macro is only played when
            // recording is fully stopped.
            if (context.SyntaxEditor.MacroRecording.State != MacroRecordingState.Stopped)
                return;

            var commandToPlay = context.SyntaxEditor.MacroRecording.LastMacroCommand;
            // Nothing has been recorded or loaded yet, so there is nothing to play.
            if (commandToPlay != null)
                context.SyntaxEditor.SelectedView.RaiseEditCommand(commandToPlay);
        }
    }
}
