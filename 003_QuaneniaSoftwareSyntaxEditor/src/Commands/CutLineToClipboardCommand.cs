using System.Windows.Forms;
using QuaneniaSoftware.WinUICore.Commands;
using QuaneniaSoftware.SyntaxEditor;

namespace QuaneniaSoftware.SyntaxEditor.Commands {
	/// <summary>
	/// Cuts the currently selected line text to the Windows clipboard.
	/// </summary>
	public class CutLineToClipboardCommand : EditCommand {

		/// <summary>
		/// Handles command execution.
		/// </summary>
		/// <param name="context">A <see cref="EditCommandContext"/> instance.</param>
		public override void Execute(EditCommandContext context) {

			// Focus the view
			context.View.Focus();

			// Get the text range for the selection
			TextRange textRange = new TextRange(context.View.DisplayLines[context.Selection.FirstEditPosition.Line].StartOffset, context.View.DisplayLines[context.Selection.LastEditPosition.Line].EndOffset + ((context.Selection.LastEditPosition.Line < (context.View.DisplayLines.Count - 1)) ? 1 : 0));
			if (textRange.IsZeroLength)
				return;

			// Get a cut-copy data object to put on the clipboard
			string plainText = context.Document.GetSubstring(textRange, LineTerminator.CarriageReturnNewline);
			DataObject dataObject = new DataObject();
			if (context.Selection.Mode != SelectionModes.Block) {
				if (context.SyntaxEditor.CutCopyDragWithHtml)
					dataObject.SetData(DataFormats.Html, true, context.Document.GetSubstringAsHtmlForClipboard(textRange.StartOffset, textRange.Length, context.SyntaxEditor.Font));
				if (context.SyntaxEditor.CutCopyDragWithRtf)
					dataObject.SetData(DataFormats.Rtf, true, context.Document.GetSubstringAsRtf(context.SyntaxEditor.Font, textRange.StartOffset, textRange.Length, LineTerminator.CarriageReturnNewline) + "\r\n");
			}
			// Unlike a cut with no selection, no full-line marker is set here, so pasting this
			// text inserts it at the caret.
			dataObject.SetData(DataFormats.UnicodeText, true, plainText);
			dataObject.SetData(DataFormats.Text, true, plainText);

			// Raise the CutCopyDrag event
			CutCopyDragEventArgs e = new CutCopyDragEventArgs(CutCopyDragSource.Cut, dataObject);
			context.SyntaxEditor.OnCutCopyDrag(e);

			// Copy the text to the clipboard
			try {
				Clipboard.SetDataObject(e.DataObject, true);
			}
			catch {
				// If the clipboard cannot be set after the retry, the method returns without
				// deleting, so text is never removed without having been copied.
				try { Clipboard.SetDataObject(e.DataObject, true); }
				catch { return; }
			}

			// Delete the text
			if (!context.Document.IsTextRangeReadOnly(textRange))
				context.Document.DeleteText(DocumentModificationType.Cut, textRange.StartOffset, textRange.Length);
		}
	}
}
