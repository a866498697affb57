using System;

namespace QuaneniaSoftware.SyntaxEditor.Commands {

	/// <summary>
	/// Represents a command to extend the selection to the bottom visible display line.
	/// </summary>
	/// <seealso cref="SelectToVisibleBottomCommand" />
	public class SelectToVisibleBottomCommand : EditCommand {

		/// <summary>
		/// Executes the command.
		/// </summary>
		public override void Execute(EditCommandContext context) {
			// Go to the bottom visible display line
			int targetLine = context.View.FirstVisibleDisplayLineIndex + context.View.VisibleDisplayLineCount - 1;
			// Without virtual space at the document end, the target is clamped to the last real
			// display line. For example, first visible 10 with 30 visible lines and 25 display
			// lines gives 24 instead of 39.
			if (!context.SyntaxEditor.VirtualSpaceAtDocumentEndEnabled) targetLine = Math.Min(context.View.DisplayLines.Count - 1, targetLine);
			// Already on the target line, so the hanging position is left untouched.
			if (context.Selection.EndEditPosition.Line == targetLine) return;
			if ((context.SyntaxEditor.VirtualSpaceAtLineEndEnabled) || (context.Selection.Mode == SelectionModes.Block) || (context.View.DisplayLines.IsVirtualLine(targetLine))) { 
				context.Selection.BasicSelectRange(new EditPositionRange(context.Selection.StartEditPosition, new EditPosition(targetLine, context.Selection.FindHangingCharacterIndexForLine(targetLine))));
			}
			else {
				// The start offset is kept, so only the selection end moves and the anchor stays.
				context.Selection.BasicSelectRange(new TextRange(context.Selection.StartOffset, context.Selection.FindHangingOffsetForLine(targetLine)));
			}
		}
	}
}
