using System;
using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor.Commands
{
	/// <summary>
	/// Provides the ability to move the caret down half a page length of lines.
	/// </summary>
	public class MoveHalfPageDownCommand : EditCommand
	{

		/// <summary>
		/// Executes the associated commands.
		/// </summary>
		public override void Execute(EditCommandContext context)
		{
			// Adjust view down and/or move caret down
			int newLine = context.Selection.EndEditPosition.Line + Math.Max(3, context.View.LinesToPageUpDown / 2);
			if ((!context.SyntaxEditor.VirtualSpaceAtDocumentEndEnabled) && (context.View.DisplayLines.IsVirtualLine(newLine)))
				newLine = context.View.DisplayLines.Count - 1;
			else if (newLine > context.View.FirstVisibleDisplayLineIndex + (context.View.VisibleDisplayLineCount * 6 / 10)) {
				context.View.FirstVisibleDisplayLineIndex += Math.Max(3, context.View.LinesToPageUpDown / 2);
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
