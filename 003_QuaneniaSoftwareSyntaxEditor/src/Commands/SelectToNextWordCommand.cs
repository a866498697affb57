namespace QuaneniaSoftware.SyntaxEditor.Commands {

	/// <summary>
	/// Represents a command to extend the selection to the next word.
	/// </summary>
	/// <remarks>If word wrapping is enabled, the display lines are given preference for word navigation.</remarks>
	/// <seealso cref="SelectToPreviousWordCommand" />
	public class SelectToNextWordCommand : EditCommand {

		/// <summary>
		/// Executes the command.
		/// </summary>
		public override void Execute(EditCommandContext context) {
			// Find the next word boundary
			int offset = context.View.FindNextWordStart();

			// Extend the selection end to the start of the next word
			int lineIndex = context.View.DisplayLines.IndexOf(offset);
			// With virtual space, block mode or a virtual line, the end must be a line and
			// character position, because an offset cannot express columns past the line end.
			if ((context.SyntaxEditor.VirtualSpaceAtLineEndEnabled) || (context.Selection.Mode == SelectionModes.Block) || (context.View.DisplayLines.IsVirtualLine(lineIndex))) {
				if (!context.SyntaxEditor.IsSelectionModeEnabled(context.Selection.Mode)) return;
				DisplayLineLayout layout = context.View.DisplayLines.GetLayout(lineIndex);
				context.Selection.EndEditPosition = new EditPosition(lineIndex, layout.IndexOfOffset(offset));
			}
			else {
				if (!context.SyntaxEditor.IsSelectionModeEnabled(SelectionModes.ContinuousStream)) return;
				// If the view reports more than one character at the current end, the end steps
				// over that many characters instead of jumping to the next word start.
				int extraCount = context.View.GetCharacterCountAtOffset(context.Selection.EndOffset);
				if (extraCount > 1)
					context.Selection.EndOffset = context.Selection.EndOffset + extraCount;
				else
					context.Selection.EndOffset = offset;
			}
		}
	}
}
