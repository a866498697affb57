using System.Linq.Expressions;
using System.Windows.Forms;
using QuaneniaSoftware.Drawing;

#nullable disable
namespace QuaneniaSoftware.SyntaxEditor.Commands
{
    /// <summary>
    /// Represents the command that pauses or resumes the macro recording that is currently in progress.
    /// </summary>
    public class PauseResumeMacroRecordingCommand : EditCommand
    {
        /// <summary>
        /// Gets whether this edit command can be recorded in a macro.
        /// </summary>
        public sealed override bool CanRecordInMacro
        {
            // Always false, so pausing or resuming a recording is never stored as a step of the
            // macro being recorded.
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
            // Only Recording and Paused are handled; in any other state, such as Stopped, the
            // command does nothing.
            switch (context.SyntaxEditor.MacroRecording.State)
            {
                case MacroRecordingState.Recording:
                    context.SyntaxEditor.MacroRecording.Pause();
                    break;
                case MacroRecordingState.Paused:
                    context.SyntaxEditor.MacroRecording.Resume();
                    break;
            }
        }
    }
}
