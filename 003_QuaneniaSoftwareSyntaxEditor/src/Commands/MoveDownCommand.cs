using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor.Commands
{
	/// <summary>
	/// Provides the ability to move the caret down.
	/// </summary>
	public class MoveDownCommand : EditCommand
	{

		/// <summary>
		/// Executes the associated commands.
		/// </summary>
		public override void Execute(EditCommandContext context)
		{
			int newLine = context.Selection.LastEditPosition.Line + 1;
			// A line past the last display line is virtual.
			bool isVirtual = context.View.DisplayLines.IsVirtualLine(newLine);

			// Without virtual space at the document end, the caret stays on the last display line.
			if ((isVirtual) && (!context.SyntaxEditor.VirtualSpaceAtDocumentEndEnabled)) {
				// Stay on the last display line
				newLine = context.View.DisplayLines.Count - 1;
				isVirtual = false;
			}

			if ((!isVirtual) || (context.SyntaxEditor.VirtualSpaceAtDocumentEndEnabled)) {
				// Virtual lines and virtual space at line end use an edit position, so the caret
				// keeps its column past the line's text.
				if ((isVirtual) || (context.SyntaxEditor.VirtualSpaceAtLineEndEnabled)) {
					context.Selection.BasicSelectRange(new EditPositionRange(new EditPosition(newLine, context.Selection.FindHangingCharacterIndexForLine(newLine))), SelectionModes.ContinuousStream);
				}
				else {
					// Otherwise the caret snaps to a real offset on the target line.
					context.Selection.BasicSelectRange(new TextRange(context.Selection.FindHangingOffsetForLine(newLine)));
				}
			}
		}
	}
}
