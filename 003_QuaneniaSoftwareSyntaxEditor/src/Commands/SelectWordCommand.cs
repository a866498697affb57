namespace QuaneniaSoftware.SyntaxEditor.Commands {

	/// <summary>
	/// Represents a command to select the current word.
	/// </summary>
	/// <seealso cref="SelectDocumentCommand" />
	/// <seealso cref="SelectLineCommand" />
	/// <seealso cref="SelectParagraphCommand" />
	/// <seealso cref="SelectScopeContentCommand" />
	/// <seealso cref="SelectScopeCommand" />
	/// <seealso cref="SelectTokenCommand" />
	public class SelectWordCommand : EditCommand {

		/// <summary>
		/// Executes the command.
		/// </summary>
		public override void Execute(EditCommandContext context) {
			// Select the current word
			if (!context.SyntaxEditor.IsSelectionModeEnabled(SelectionModes.ContinuousStream)) return;
			// The word range is a stream range, which is why the continuous-stream mode must be
			// enabled before replacing the selection.
			context.Selection.SelectRange(context.View.GetCurrentWordTextRange());
		}
	}
}
