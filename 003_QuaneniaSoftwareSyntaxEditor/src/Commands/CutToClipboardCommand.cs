using System;
using System.Windows.Forms;
using QuaneniaSoftware.WinUICore.Commands;
using QuaneniaSoftware.SyntaxEditor;

namespace QuaneniaSoftware.SyntaxEditor.Commands {

	/// <summary>
	/// Cuts the currently selected text to the Windows clipboard.
	/// </summary>
	public class CutToClipboardCommand : EditCommand {

		private bool append;

		/// <summary>
		/// Initializes a new instance of the <see cref="CutToClipboardCommand"/> class.
		/// </summary>
		public CutToClipboardCommand() : this(false) {}

		/// <summary>
		/// Initializes a new instance of the <see cref="CutToClipboardCommand"/> class.
		/// </summary>
		/// <param name="append">Whether the command should append to the clipboard.</param>
		public CutToClipboardCommand(bool append) {
			this.append = append;
		}

		/// <summary>
		/// Handles command execution.
		/// </summary>
		/// <param name="context">A <see cref="EditCommandContext"/> instance.</param>
		public override void Execute(EditCommandContext context) {
			// Focus the view
			context.Selection.View.Focus();

			// Try to get a data object from the clipboard
			IDataObject clipboardData = null;
			string clipboardUnicodeTextData = null;
			// The append handling matches CopyToClipboardCommand: one retry, and an empty prefix
			// when the clipboard holds no text.
			if (append) {
				try {
					clipboardData = Clipboard.GetDataObject();
				}
				catch {
					try { clipboardData = Clipboard.GetDataObject(); }
					catch {}
				}
				if (clipboardData != null) {
					if (clipboardData.GetDataPresent(DataFormats.UnicodeText, false))
						clipboardUnicodeTextData = clipboardData.GetData(DataFormats.UnicodeText, false) as string;
					else if (clipboardData.GetDataPresent(DataFormats.Text, false))
						clipboardUnicodeTextData = clipboardData.GetData(DataFormats.Text, false) as string;
				}
			}
			if (clipboardUnicodeTextData == null)
				clipboardUnicodeTextData = String.Empty;
			clipboardData = new DataObject();

			// Check if the selection is zero-length
			if (context.Selection.IsZeroLength) {
				EditPosition ep = context.Selection.EndEditPosition;
				if (context.View.DisplayLines.IsVirtualLine(ep.Line))
					return;
				DisplayLine displayLine = context.View.DisplayLines[ep.Line];
				string text = context.Document.GetSubstring(displayLine.TextRange, LineTerminator.CarriageReturnNewline);
				if (!context.SyntaxEditor.CutCopyBlankLineWhenNoSelection && (text.Trim().Length == 0)) {
					// A blank line is deleted without touching the clipboard. The extra 1 removes
					// its line break, except on the last line, which has none.
					context.Document.DeleteText(DocumentModificationType.Cut, displayLine.TextRange.StartOffset, displayLine.TextRange.Length + ((displayLine.EndOffset == context.Document.Length) ? 0 : 1), DocumentModificationOptions.CheckReadOnly);
					return;
				}
			
				// Check if no block selection mode
				if (context.Selection.Mode != SelectionModes.Block) {
					if (context.SyntaxEditor.CutCopyDragWithHtml)
						clipboardData.SetData(DataFormats.Html, true, context.Document.GetSubstringAsHtmlForClipboard(displayLine.StartOffset, displayLine.Length, context.SyntaxEditor.Font));
					if (context.SyntaxEditor.CutCopyDragWithRtf)
						clipboardData.SetData(DataFormats.Rtf, true, context.Document.GetSubstringAsRtf(context.SyntaxEditor.Font, displayLine.StartOffset, displayLine.Length, LineTerminator.CarriageReturnNewline) + "\r\n");
				}
				clipboardData.SetData(typeof(ClipboardDataObject).FullName, false, new ClipboardDataObject(true, false).Serialize());
				clipboardData.SetData(DataFormats.UnicodeText, true, clipboardUnicodeTextData + text + "\r\n");
				clipboardData.SetData(DataFormats.Text, true, clipboardUnicodeTextData + text + "\r\n");

				// Raise the CutCopyDrag event
				CutCopyDragEventArgs e = new CutCopyDragEventArgs(CutCopyDragSource.Cut, clipboardData);
				context.SyntaxEditor.OnCutCopyDrag(e);

				// Copy the text to the clipboard
				try {
					Clipboard.SetDataObject(e.DataObject, true);
				}
				catch {
					try { Clipboard.SetDataObject(e.DataObject, true); }
					catch { return; }
				}

				// Delete the text
				context.Document.DeleteText(DocumentModificationType.Cut, displayLine.TextRange.StartOffset, displayLine.TextRange.Length + ((displayLine.EndOffset == context.Document.Length) ? 0 : 1), DocumentModificationOptions.CheckReadOnly);
			}
			else {

				// Check if nothing is selected within read-only text
				if (context.Selection.TextRange.IsZeroLength)
					return;
				
				// Check if no block selection mode
				if (context.Selection.Mode != SelectionModes.Block) {
					if (context.SyntaxEditor.CutCopyDragWithHtml)
						clipboardData.SetData(DataFormats.Html, true, context.Document.GetSubstringAsHtmlForClipboard(context.Selection.FirstOffset, context.Selection.Length, context.SyntaxEditor.Font));
					if (context.SyntaxEditor.CutCopyDragWithRtf)
						clipboardData.SetData(DataFormats.Rtf, true, context.Document.GetSubstringAsRtf(context.SyntaxEditor.Font, context.Selection.FirstOffset, context.Selection.Length, LineTerminator.CarriageReturnNewline));
				}
				else
					clipboardData.SetData(typeof(ClipboardDataObject).FullName, false, new ClipboardDataObject(false, true).Serialize());
				string text = context.View.SelectedText;
				clipboardData.SetData(DataFormats.UnicodeText, true, clipboardUnicodeTextData + text);
				clipboardData.SetData(DataFormats.Text, true, clipboardUnicodeTextData + text);

				// Raise the CutCopyDrag event
				CutCopyDragEventArgs e = new CutCopyDragEventArgs(CutCopyDragSource.Cut, clipboardData);
				context.SyntaxEditor.OnCutCopyDrag(e);

				// Copy the text to the clipboard
				try {
					Clipboard.SetDataObject(e.DataObject, true);
				}
				catch {
					try { Clipboard.SetDataObject(e.DataObject, true); }
					catch { return; }
				}

				// Delete the selected text
				context.View.DeleteSelectedText(DocumentModificationType.Cut, DocumentModificationOptions.CheckReadOnly | DocumentModificationOptions.NoVirtualCharacterFill);
			}
		}
	}
}
