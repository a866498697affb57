using System;
using System.Windows.Forms;
using QuaneniaSoftware.WinUICore.Commands;
using QuaneniaSoftware.SyntaxEditor;

namespace QuaneniaSoftware.SyntaxEditor.Commands {

	/// <summary>
	/// Copies the currently selected text to the Windows clipboard.
	/// </summary>
	public class CopyToClipboardCommand : EditCommand {

		private bool append;

		/// <summary>
		/// Initializes a new instance of the <see cref="CopyToClipboardCommand"/> class.
		/// </summary>
		public CopyToClipboardCommand() : this(false) {}

		/// <summary>
		/// Initializes a new instance of the <see cref="CopyToClipboardCommand"/> class.
		/// </summary>
		/// <param name="append">Whether the command should append to the clipboard.</param>
		public CopyToClipboardCommand(bool append) {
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
			if (append) {
				try {
					// Clipboard access can fail briefly when another process holds the clipboard,
					// so one retry is made and a second failure is ignored, which means nothing is
					// appended.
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
			// When not appending, or when the clipboard held no text, the prefix is empty and the
			// copy replaces the clipboard contents.
			if (clipboardUnicodeTextData == null)
				clipboardUnicodeTextData = String.Empty;
			// A new data object is built on every call, so only the prepended text survives from
			// the previous clipboard contents; its other formats are dropped.
			clipboardData = new DataObject();

			// Check if the selection is zero-length
			if (context.Selection.IsZeroLength) {
				EditPosition ep = context.Selection.EndEditPosition;
				// A virtual line has no document text, so there is nothing to copy.
				if (context.View.DisplayLines.IsVirtualLine(ep.Line))
					return;
				DisplayLine displayLine = context.View.DisplayLines[ep.Line];
				string text = context.Document.GetSubstring(displayLine.TextRange, LineTerminator.CarriageReturnNewline);
				if (!context.SyntaxEditor.CutCopyBlankLineWhenNoSelection && (text.Trim().Length == 0))
					return;

				// Check if no block selection mode
				if (context.Selection.Mode != SelectionModes.Block) {
					if (context.SyntaxEditor.CutCopyDragWithHtml)
						clipboardData.SetData(DataFormats.Html, true, context.Document.GetSubstringAsHtmlForClipboard(displayLine.StartOffset, displayLine.Length, context.SyntaxEditor.Font) + "\r\n");
					if (context.SyntaxEditor.CutCopyDragWithRtf)
						clipboardData.SetData(DataFormats.Rtf, true, context.Document.GetSubstringAsRtf(context.SyntaxEditor.Font, displayLine.StartOffset, displayLine.Length, LineTerminator.CarriageReturnNewline) + "\r\n");
				}
				// The full-line marker tells paste to insert the text as a whole line above the
				// caret line instead of at the caret.
				clipboardData.SetData(typeof(ClipboardDataObject).FullName, false, new ClipboardDataObject(true, false).Serialize());
				// With no selection, the whole current line plus CRLF is copied. For example, with
				// the clipboard holding "a" and the line "b", the text becomes "abCRLF".
				clipboardData.SetData(DataFormats.UnicodeText, true, clipboardUnicodeTextData + text + "\r\n");
				clipboardData.SetData(DataFormats.Text, true, clipboardUnicodeTextData + text + "\r\n");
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
			}

			// Raise the CutCopyDrag event
			CutCopyDragEventArgs e = new CutCopyDragEventArgs(CutCopyDragSource.Copy, clipboardData);
			// Handlers may replace or change e.DataObject, which is why the event's object is the
			// one placed on the clipboard rather than clipboardData.
			context.SyntaxEditor.OnCutCopyDrag(e);

			// Copy the text to the clipboard
			try {
				Clipboard.SetDataObject(e.DataObject, true);
			}
			catch {
				// A failure on the retry is swallowed, so the copy silently does nothing while the
				// selection may still be collapsed below.
				try { Clipboard.SetDataObject(e.DataObject, true); }
				catch {}
			}

			// See if we should collapse the selection
			if (context.SyntaxEditor.SelectionCollapsesOnCopy && !context.Selection.IsZeroLength)
			{
				bool normalized = context.Selection.IsNormalized;
				// Collapsing to the anchor reverses the normalized direction. For example, a
				// selection made forward collapses left instead of right.
				if (context.SyntaxEditor.SelectionCollapsesToAnchor)
					normalized = !normalized;
				if (normalized)
					context.Selection.CollapseRight();
				else
					context.Selection.CollapseLeft();
			}
		}
	}
}
