using QuaneniaSoftware.Drawing;
using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor.Commands
{
	/// <summary>
	/// Provides the ability to open a new line below the end of the selection.
	/// </summary>
	public class OpenLineBelowCommand : EditCommand
	{

		/// <summary>
		/// Executes the associated commands.
		/// </summary>
		public override void Execute(EditCommandContext context)
		{
			// Focus goes to the view first so the caret stays in this editor.
			context.View.Focus();

			EditPosition primaryPosition = context.Selection.LastEditPosition;

			try {
				context.Selection.SuspendEvents();

				// On a virtual line the caret is left where it is and the newline is inserted at
				// the current selection.
				if (!context.View.DisplayLines.IsVirtualLine(primaryPosition.Line)) {
					// On the last display line the caret goes to the document end, so the newline
					// is appended after all text.
					if (primaryPosition.Line == context.View.DisplayLines.Count - 1) {
						context.Selection.StartOffset = context.Document.Length;
					}
					else {
						DisplayLine displayLine = context.View.DisplayLines[primaryPosition.Line];
						// Otherwise the newline goes at the end of the display line, giving a new
						// empty line below it.
						context.Selection.StartOffset = displayLine.EndOffset;
					}
				}

				context.View.ReplaceSelectedText(DocumentModificationType.OpenLine, "\n", DocumentModificationOptions.CheckReadOnly | DocumentModificationOptions.NoVirtualCharacterFill);
			}
			finally {
				context.Selection.ResumeEvents();
			}
		}
	}
}
