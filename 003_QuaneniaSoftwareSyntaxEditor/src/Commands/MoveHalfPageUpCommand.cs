using System;
using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor.Commands
{
	/// <summary>
	/// Provides the ability to move the caret up half a page length of lines.
	/// </summary>
	public class MoveHalfPageUpCommand : EditCommand
	{

		/// <summary>
		/// Executes the associated commands.
		/// </summary>
		public override void Execute(EditCommandContext context)
		{
			// Adjust view up and/or move caret up
			int newLine = context.Selection.EndEditPosition.Line - Math.Max(3, context.View.LinesToPageUpDown / 2);
			if (newLine < 0)
				newLine = 0;
			else if (newLine < context.View.FirstVisibleDisplayLineIndex + (context.View.VisibleDisplayLineCount * 4 / 10)) {
				context.View.FirstVisibleDisplayLineIndex -= Math.Max(3, context.View.LinesToPageUpDown / 2);
			}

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
