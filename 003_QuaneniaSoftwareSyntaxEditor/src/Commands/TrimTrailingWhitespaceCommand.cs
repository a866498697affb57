using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor.Commands
{
	/// <summary>
	/// Provides the ability to remove whitespace at the end of each selected line.
	/// </summary>
	public class TrimTrailingWhitespaceCommand : EditCommand
	{

		/// <summary>
		/// Executes the associated commands.
		/// </summary>
		public override void Execute(EditCommandContext context)
		{
			context.View.Focus();

			// With a selection, only selected text is trimmed; with none, only the caret's line.
			if (context.Selection.Length > 0) {
				// Process selected text
				string selectedText = context.View.SelectedText;
				// False means nothing was trimmed, so no replace or undo entry is made.
				if (!StringUtils.TrimTrailingWhitespace(ref selectedText))
					return;
				context.View.ReplaceSelectedText(DocumentModificationType.TrimTrailingWhitespace, selectedText, DocumentModificationOptions.CheckReadOnly);
			}
			else {
				// Process the line
				context.View.CurrentDocumentLine.TrimTrailingWhitespace();
			}
		}
	}
}
