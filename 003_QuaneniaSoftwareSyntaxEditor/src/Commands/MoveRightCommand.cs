using System;
using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor.Commands
{
	/// <summary>
	/// Provides the ability to move the caret to the right.
	/// </summary>
	public class MoveRightCommand : EditCommand
	{

		/// <summary>
		/// Executes the associated commands.
		/// </summary>
		public override void Execute(EditCommandContext context)
		{
			if (!context.Selection.IsZeroLength) {
				// With a selection, Right only collapses it to its right end and does not move
				// further.
				context.Selection.CollapseRight();
				return;
			}

			EditPosition position = context.Selection.EndEditPosition;
			if (context.SyntaxEditor.VirtualSpaceAtLineEndEnabled || context.View.DisplayLines.IsVirtualLine(position.Line)) {
				// Character-level movement for virtual lines
				if ((context.SyntaxEditor.VirtualSpaceAtLineEndEnabled) && (position.Character <= Int16.MaxValue)) {
					context.Selection.StartEditPosition = new EditPosition(position.Line, position.Character + 1);
				}
			}
			else {
				// Actual character movement for non-virtual characters
				int offset = context.Selection.EndOffset;
				if (offset < context.Document.Length) {
					// At the end of a display line the caret wraps to the next line only when
					// MoveCaretToNextLineAtLineEnd is set.
					if (context.SyntaxEditor.MoveCaretToNextLineAtLineEnd || (offset < context.View.DisplayLines[position.Line].EndOffset)) {
						int newOffset = offset + context.View.GetCharacterCountAtOffset(offset);
						// Landing on a low surrogate steps forward one more so a surrogate pair is
						// never split.
						if (char.IsLowSurrogate(context.Document[newOffset]))
							newOffset++;
						context.Selection.StartOffset = newOffset;
					}
				}
			}
		}
	}
}
