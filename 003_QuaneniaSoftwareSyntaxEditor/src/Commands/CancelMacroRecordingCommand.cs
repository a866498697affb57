using QuaneniaSoftware.WinUICore.Commands;

namespace QuaneniaSoftware.SyntaxEditor.Commands {
	/// <summary>
	/// Cancels a previous <see cref="StartMacroRecordingCommand"/>.
	/// </summary>
	// Cannot record this command since it should run even when the description fo the macro
	// is undetermined.  Therefore, if we were to record it, it'd show up as the last command
	// in the macro and shouldn't since it cancels any recording...
	public class CancelMacroRecordingCommand : EditCommand {

		/// <summary>Indicates whether the command can be recorded in a macro.</summary>
		/// <value><b>True</b> if the command can be recorded; otherwise, <b>false</b>.</value>
		public sealed override bool CanRecordInMacro { 
			get {
				// Sealed so that subclasses cannot make cancellation recordable.
				return false;
			}
		}

		/// <summary>
		/// Handles command execution.
		/// </summary>
		/// <param name="context">A <see cref="EditCommandContext"/> instance.</param>
		public override void Execute(EditCommandContext context) {
			// When no recording is active this does nothing.
			if (context.SyntaxEditor.MacroRecording.State != MacroRecordingState.Stopped)
				context.SyntaxEditor.MacroRecording.Cancel();
		}
	}
}
