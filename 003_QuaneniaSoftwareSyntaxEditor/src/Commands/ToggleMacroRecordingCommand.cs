using System.Linq.Expressions;
using System.Windows.Forms;
using QuaneniaSoftware.Drawing;

#nullable disable
namespace QuaneniaSoftware.SyntaxEditor.Commands
{
    /// <summary>
    /// Represents the command that toggles the <see cref="SyntaxEditor.MacroRecording"/> state between <see cref="MacroRecordingState.Recording"/> and <see cref="MacroRecordingState.Stopped"/>.
    /// </summary>
    public class ToggleMacroRecordingCommand : EditCommand
    {
        /// <summary>
        /// Gets whether this edit command can be recorded in a macro.
        /// </summary>
        public sealed override bool CanRecordInMacro
        {
            // Always false, so starting or stopping a recording is never stored inside the macro
            // itself.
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
            // Any state other than Stopped, including Paused, ends the recording, so a paused
            // recording is stopped rather than resumed.
            if (context.SyntaxEditor.MacroRecording.State == MacroRecordingState.Stopped)
                context.SyntaxEditor.MacroRecording.Record();
            else
                context.SyntaxEditor.MacroRecording.Stop();
        }
    }
}
