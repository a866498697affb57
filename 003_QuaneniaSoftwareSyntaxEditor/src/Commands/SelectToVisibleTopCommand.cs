namespace QuaneniaSoftware.SyntaxEditor.Commands {

	/// <summary>
	/// Represents a command to extend the selection to the top visible display line.
	/// </summary>
	/// <seealso cref="SelectToVisibleTopCommand" />
	public class SelectToVisibleTopCommand : EditCommand {

		/// <summary>
		/// Executes the command.
		/// </summary>
		public override void Execute(EditCommandContext context) {
			// Go to the top visible display line
			if (context.Selection.EndEditPosition.Line == context.View.FirstVisibleDisplayLineIndex) return;
			// With virtual space, block mode or a virtual top line, the range is built from edit
			// positions so the hanging column can lie past the line end.
			if ((context.SyntaxEditor.VirtualSpaceAtLineEndEnabled) || (context.Selection.Mode == SelectionModes.Block) || (context.View.DisplayLines.IsVirtualLine(context.View.FirstVisibleDisplayLineIndex))) { 
				context.Selection.BasicSelectRange(new EditPositionRange(context.Selection.StartEditPosition, new EditPosition(context.View.FirstVisibleDisplayLineIndex, context.Selection.FindHangingCharacterIndexForLine(context.View.FirstVisibleDisplayLineIndex))));
			}
			else {
				// The start offset is kept, so the anchor stays and only the end moves to the top
				// line.
				context.Selection.BasicSelectRange(new TextRange(context.Selection.StartOffset, context.Selection.FindHangingOffsetForLine(context.View.FirstVisibleDisplayLineIndex)));
			}
		}
	}
}
