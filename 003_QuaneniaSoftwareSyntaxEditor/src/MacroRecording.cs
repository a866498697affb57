using System;

using QuaneniaSoftware.ComponentModel;
using QuaneniaSoftware.SyntaxEditor.Commands;

namespace QuaneniaSoftware.SyntaxEditor
{
	/// <summary>
	/// Represents the state of a macro recording session.
	/// </summary>
	public class MacroRecording : DisposableObject
	{
		private MacroCommand currentMacroCommand;
		private MacroCommand lastMacroCommand;
		private MacroRecordingState state;
		private SyntaxEditor syntaxEditor;

		/// <summary>
		/// Initializes a new instance of the <see cref="MacroRecording"/> class.
		/// </summary>
		/// <param name="syntaxEditor">The <see cref="SyntaxEditor"/> that owns this instance.</param>
		internal MacroRecording(SyntaxEditor syntaxEditor)
		{
			this.syntaxEditor = syntaxEditor;
		}

		/// <summary>
		/// Raises the specified edit command.
		/// </summary>
		/// <param name="command">The <see cref="EditCommand"/> to raise.</param>
		/// <param name="context">The <see cref="EditCommandContext"/> to use.</param>
		/// <returns>
		/// <c>True</c> if the command was executed; otherwise, <c>false</c>.
		/// </returns>
		internal bool RaiseEditCommand(EditCommand command, EditCommandContext context)
		{
			// Check for recording
			if ((this.state == MacroRecordingState.Recording) && (command.CanRecordInMacro))
				this.currentMacroCommand.Add(command);

			// Check for execution
			if (command.CanExecute(context))
			{
				command.Execute(context);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Cancels the current macro recording session.
		/// </summary>
		public void Cancel()
		{
			// Calls made while already stopped raise no state-change event. LastMacroCommand is
			// kept when a session is cancelled.
			if (this.state == MacroRecordingState.Stopped)
				return;

			this.currentMacroCommand = null;
			this.state = MacroRecordingState.Stopped;
			this.syntaxEditor.OnMacroRecordingStateChanged(EventArgs.Empty);
		}

		/// <summary>
		/// Gets a value that represents the current <see cref="MacroCommand"/>.
		/// </summary>
		/// <value>A <see cref="MacroCommand"/> that represents the current MacroCommand.</value>
		public MacroCommand CurrentMacroCommand { get { return this.currentMacroCommand; } }

		/// <summary>
		/// Releases all resources used by this <see cref="DisposableObject"/> instance.
		/// </summary>
		/// <param name="disposing">Indicates whether the instance is being explicitly disposed.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Release references
				this.syntaxEditor = null;
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Gets the last recorded <see cref="MacroCommand"/> that was created with <see cref="M:QuaneniaSoftware.SyntaxEditor.MacroRecording.Stop" />.
		/// </summary>
		/// <value>A <see cref="MacroCommand"/>.</value>
		public MacroCommand LastMacroCommand { get { return this.lastMacroCommand; } }

		/// <summary>
		/// Pauses the recording session.
		/// </summary>
		public void Pause()
		{
			if (this.state != MacroRecordingState.Recording)
				return;

			this.state = MacroRecordingState.Paused;
			this.syntaxEditor.OnMacroRecordingStateChanged(EventArgs.Empty);
		}

		/// <summary>
		/// Resumes the recording session.
		/// </summary>
		public void Resume()
		{
			if (this.state != MacroRecordingState.Paused)
				return;

			this.state = MacroRecordingState.Recording;
			this.syntaxEditor.OnMacroRecordingStateChanged(EventArgs.Empty);
		}

		/// <summary>
		/// Starts a recording session.
		/// </summary>
		/// <remarks>While recording, edit commands that are raised are executed and, if they allow it, also recorded.</remarks>
		public void Record()
		{
			// Works from any state. A session already in progress is discarded without being
			// stored in LastMacroCommand.
			this.state = MacroRecordingState.Recording;
			this.currentMacroCommand = new MacroCommand();
			this.syntaxEditor.OnMacroRecordingStateChanged(EventArgs.Empty);
		}

		/// <summary>
		/// Gets a value indicating the current state of the recording.
		/// </summary>
		/// <value>A <see cref="MacroRecordingState"/> that indicates the current state of the recording.</value>
		public MacroRecordingState State { get { return this.state; } }

		/// <summary>
		/// Ends the current recording session.
		/// </summary>
		/// <remarks>Stopping a recording session that recorded commands stores the <see cref="MacroCommand"/> in <see cref="P:QuaneniaSoftware.SyntaxEditor.MacroRecording.LastMacroCommand" />.</remarks>
		/// <returns>A <see cref="MacroCommand"/> that represents the recorded contents or <c>null</c> if nothing was recorded.</returns>
		public MacroCommand Stop()
		{
			if (this.state == MacroRecordingState.Stopped)
				return null;

			// An empty recording leaves the previous LastMacroCommand in place and returns null.
			bool returnRecordedResults = (this.currentMacroCommand.Count > 0);
			if (returnRecordedResults)
				this.lastMacroCommand = this.currentMacroCommand;

			this.currentMacroCommand = null;
			this.state = MacroRecordingState.Stopped;
			this.syntaxEditor.OnMacroRecordingStateChanged(EventArgs.Empty);

			return (returnRecordedResults ? this.lastMacroCommand : null);
		}
	}
}
