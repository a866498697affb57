using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor.Commands
{
	/// <summary>
	/// Provides the ability to move the caret left.
	/// </summary>
	public class MoveLeftCommand : EditCommand
	{

		/// <summary>
		/// Executes the associated commands.
		/// </summary>
		public override void Execute(EditCommandContext context)
		{
			if (!context.Selection.IsZeroLength) {
				// With a selection, Left only collapses it to its left end and does not move
				// further.
				context.Selection.CollapseLeft();
				return;
			}

			EditPosition position = context.Selection.EndEditPosition;
			// Virtual positions move by column, and stop at column 0.
			if (context.SyntaxEditor.VirtualSpaceAtLineEndEnabled || context.View.DisplayLines.IsVirtualLine(position.Line)) {
				// Character-level movement for virtual lines
				if (position.Character > 0) {
					context.Selection.StartEditPosition = new EditPosition(position.Line, position.Character - 1);
				}
			}
			else {
				// Actual character movement for non-virtual characters
				int offset = context.Selection.EndOffset;
				if (offset > 0) {
					// At column 0 the caret wraps to the previous line only when
					// MoveCaretToPreviousLineAtLineStart is set.
					if (context.SyntaxEditor.MoveCaretToPreviousLineAtLineStart || (position.Character > 0)) {
						int newOffset = offset - context.View.GetCharacterCountAtOffset(offset - 1);
						// Landing on a low surrogate steps back one more so a surrogate pair is
						// never split.
						if (char.IsLowSurrogate(context.Document[newOffset]))
							newOffset--;
						context.Selection.StartOffset = newOffset;
					}
				}
			}
		}
	}
}
