using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor.Commands
{
	/// <summary>
	/// Provides the ability to move the caret up one page length of lines.
	/// </summary>
	public class MovePageUpCommand : EditCommand
	{

		/// <summary>
		/// Executes the associated commands.
		/// </summary>
		public override void Execute(EditCommandContext context)
		{
			// Adjust view up and/or move caret up
			int newLine = context.Selection.EndEditPosition.Line - context.View.LinesToPageUpDown;
			// Past the top the caret goes to line 0 and the view does not scroll.
			if (newLine < 0)
				newLine = 0;
			else
				context.View.FirstVisibleDisplayLineIndex -= context.View.LinesToPageUpDown;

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
