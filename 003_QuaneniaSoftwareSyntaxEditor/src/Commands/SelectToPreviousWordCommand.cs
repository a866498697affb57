using System;

namespace QuaneniaSoftware.SyntaxEditor.Commands {

	/// <summary>
	/// Represents a command to extend the selection to the previous word.
	/// </summary>
	/// <remarks>If word wrapping is enabled, the display lines are given preference for word navigation.</remarks>
	/// <seealso cref="SelectToNextWordCommand" />
	public class SelectToPreviousWordCommand : EditCommand {

		/// <summary>
		/// Executes the command.
		/// </summary>
		public override void Execute(EditCommandContext context) {
			// Find the previous word boundary
			int offset = context.View.FindPreviousWordStart();

			// Move up to start of previous word
			int lineIndex = context.View.DisplayLines.IndexOf(offset);
			// With virtual space, block mode or a virtual line, the end is set as a line and
			// character position, since an offset cannot reach columns past the line end.
			if ((context.SyntaxEditor.VirtualSpaceAtLineEndEnabled) || (context.Selection.Mode == SelectionModes.Block) || (context.View.DisplayLines.IsVirtualLine(lineIndex))) {
				if (!context.SyntaxEditor.IsSelectionModeEnabled(context.Selection.Mode)) return;
				DisplayLineLayout layout = context.View.DisplayLines.GetLayout(lineIndex);
				context.Selection.EndEditPosition = new EditPosition(lineIndex, layout.IndexOfOffset(offset));
			}
			else {
				if (!context.SyntaxEditor.IsSelectionModeEnabled(SelectionModes.ContinuousStream)) return;
				// This reads the character before the end. The clamp keeps an end at offset 0 from
				// querying -1, and the step back below is clamped to 0 the same way.
				int extraCount = context.View.GetCharacterCountAtOffset(Math.Max(0, context.Selection.EndOffset - 1));
				if (extraCount > 1)
					context.Selection.EndOffset = Math.Max(0, context.Selection.EndOffset - extraCount);
				else
					context.Selection.EndOffset = offset;
			}
		}
	}
}
