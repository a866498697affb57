/*
 * Opens a blank line above the line holding the start of the selection and leaves the caret on it.
 * The caret is moved to that display line's start and a newline is inserted there. The caret is
 * then set again to the start of the same display line index, which after the insert is the new
 * blank line.
 */
using QuaneniaSoftware.Drawing;
using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor.Commands
{
	/// <summary>
	/// Provides the ability to open a new line above the start of the selection.
	/// </summary>
	public class OpenLineAboveCommand : EditCommand
	{

		/// <summary>
		/// Executes the associated commands.
		/// </summary>
		public override void Execute(EditCommandContext context)
		{
			context.View.Focus();

			EditPosition primaryPosition = context.Selection.FirstEditPosition;
			// On a virtual line past the document end no newline is inserted; only an empty
			// replacement is made.
			if (context.View.DisplayLines.IsVirtualLine(primaryPosition.Line)) {
				context.View.ReplaceSelectedText(DocumentModificationType.OpenLine, string.Empty, DocumentModificationOptions.CheckReadOnly | DocumentModificationOptions.NoVirtualCharacterFill);
				return;
			}

			try {
				context.Selection.SuspendEvents();

				if (primaryPosition.Line == 0) {
					context.Selection.StartOffset = 0;
					context.View.ReplaceSelectedText(DocumentModificationType.OpenLine, "\n", DocumentModificationOptions.CheckReadOnly | DocumentModificationOptions.NoVirtualCharacterFill);
					context.Selection.StartOffset = 0;
				}
				else {
					context.Selection.StartOffset = context.View.DisplayLines[primaryPosition.Line].StartOffset;
					context.View.ReplaceSelectedText(DocumentModificationType.OpenLine, "\n", DocumentModificationOptions.CheckReadOnly | DocumentModificationOptions.NoVirtualCharacterFill);
					context.Selection.StartOffset = context.View.DisplayLines[primaryPosition.Line].StartOffset;
				}
			}
			finally {
				context.Selection.ResumeEvents();
			}
		}
	}
}
