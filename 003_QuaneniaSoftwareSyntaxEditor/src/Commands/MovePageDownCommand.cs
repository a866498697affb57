using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor.Commands
{
	/// <summary>
	/// Provides the ability to move the caret down one page length of lines.
	/// </summary>
	public class MovePageDownCommand : EditCommand
	{

		/// <summary>
		/// Executes the associated commands.
		/// </summary>
		public override void Execute(EditCommandContext context)
		{
			// Adjust view down and/or move caret down
			int newLine = context.Selection.EndEditPosition.Line + context.View.LinesToPageUpDown;
			// Without virtual space at the document end, the target is clamped to the last line
			// and the view does not scroll.
			if ((!context.SyntaxEditor.VirtualSpaceAtDocumentEndEnabled) && (context.View.DisplayLines.IsVirtualLine(newLine)))
				newLine = context.View.DisplayLines.Count - 1;
			else
				context.View.FirstVisibleDisplayLineIndex += context.View.LinesToPageUpDown;

			// Virtual space at line end or a virtual target line uses a column position; otherwise
			// a real offset.
			if ((context.SyntaxEditor.VirtualSpaceAtLineEndEnabled) || (context.View.DisplayLines.IsVirtualLine(newLine))) {
				context.Selection.BasicSelectRange(new EditPositionRange(new EditPosition(newLine, context.Selection.FindHangingCharacterIndexForLine(newLine))));
			}
			else {
				context.Selection.BasicSelectRange(new TextRange(context.Selection.FindHangingOffsetForLine(newLine)));
			}
		}
	}
}
