using System;

namespace QuaneniaSoftware.SyntaxEditor.Commands {

	/// <summary>
	/// Represents a command to extend the selection up one display line.
	/// </summary>
	/// <seealso cref="SelectDownCommand" />
	public class SelectUpCommand : EditCommand {

		/// <summary>
		/// Executes the command.
		/// </summary>
		public override void Execute(EditCommandContext context) {
			// Go up a visible display line
			int targetLine = Math.Max(0, context.Selection.EndEditPosition.Line - 1);
			bool isVirtualLine = context.View.DisplayLines.IsVirtualLine(targetLine);

			if ((!isVirtualLine) || (context.SyntaxEditor.VirtualSpaceAtDocumentEndEnabled)) {
				if ((isVirtualLine) || (context.SyntaxEditor.VirtualSpaceAtLineEndEnabled) || (context.Selection.Mode == SelectionModes.Block)) { 
					if (!context.SyntaxEditor.IsSelectionModeEnabled(context.Selection.Mode)) return;
					context.Selection.BasicSelectRange(new EditPositionRange(context.Selection.StartEditPosition, new EditPosition(targetLine, context.Selection.FindHangingCharacterIndexForLine(targetLine))));
				}
				else {
					if (!context.SyntaxEditor.IsSelectionModeEnabled(SelectionModes.ContinuousStream)) return;
					int offset = context.Selection.FindHangingOffsetForLine(targetLine);
					DisplayLine displayLineTemp = context.View.DisplayLines[targetLine];
					// An offset past the line's end, counting its hard break, is pulled back one
					// character; e.g. EndOffset 20 with a hard break makes offset 21 become 20.
					if (offset >= displayLineTemp.EndOffset + (displayLineTemp.HasHardLineBreak ? 1 : 0)) {
						offset = Math.Max(0, offset - 1);
					}
					context.Selection.BasicSelectRange(new TextRange(context.Selection.StartOffset, offset));
				}
			}
		}
	}
}
