using System.Windows.Forms;
using System.Xml;
using QuaneniaSoftware.WinUICore.Commands;
using QuaneniaSoftware.SyntaxEditor;

namespace QuaneniaSoftware.SyntaxEditor.Commands {
	/// <summary>
	/// Pastes the clipboard contents into the document at the current selection.
	/// </summary>
	public class PasteFromClipboardCommand : EditCommand {

		private IDataObject forcedClipboardData = null;

		/// <summary>
		/// Initializes a new instance of the <see cref="PasteFromClipboardCommand"/> class.
		/// </summary>
		public PasteFromClipboardCommand() {}

		/// <summary>
		/// Initializes a new instance of the <see cref="PasteFromClipboardCommand"/> class.
		/// </summary>
		/// <param name="clipboardData">The <see cref="IDataObject"/> holding data to paste.</param>
		public PasteFromClipboardCommand(IDataObject clipboardData) : this() {
			forcedClipboardData = clipboardData;
		}

		/// <summary>
		/// Handles command execution.
		/// </summary>
		/// <param name="context">A <see cref="EditCommandContext"/> instance.</param>
		public override void Execute(EditCommandContext context) {
			context.Selection.View.Focus();

			// Try to get a data object from the clipboard
			IDataObject clipboardData = forcedClipboardData;
			if (clipboardData == null) {
				try {
					clipboardData = Clipboard.GetDataObject();
				}
				catch {
					// The retry is not wrapped in a try block, so a second clipboard failure
					// propagates to the caller.
					clipboardData = Clipboard.GetDataObject();
				}
			}
			if (clipboardData == null)
				return;

			// Try to get the data from the data object
			string text = null;
			if (clipboardData.GetDataPresent(DataFormats.UnicodeText, false))
				text = clipboardData.GetData(DataFormats.UnicodeText, false) as string;
			else if (clipboardData.GetDataPresent(DataFormats.Text, false))
				text = clipboardData.GetData(DataFormats.Text, false) as string;
			if (text == null)
				return;
			// The text is cleaned before the event, so handlers see the same text that will be
			// inserted.
			text = SyntaxEditor.CleanText(text);

			// Raise the PasteDragDrop event
			PasteDragDropEventArgs e1 = new PasteDragDropEventArgs(PasteDragDropSource.Paste, clipboardData, text);
			context.SyntaxEditor.OnPasteDragDrop(e1);

			// See if we should paste
			if (e1.Text != null) {
				ClipboardDataObject clipboardDataObject = null;
				if (clipboardData.GetDataPresent(typeof(ClipboardDataObject).FullName))
					clipboardDataObject = ClipboardDataObject.Deserialize(clipboardData);
				if ((clipboardDataObject != null) && clipboardDataObject.IsFullLine) {
					// Delete the text
					if (!context.Selection.IsReadOnly) {
						try {
							// Suspending events prevents caret repositioning between the delete
							// and the insert, and the undo group lets one undo reverse both steps.
							context.Selection.SuspendEvents();         // Use this to make sure that the caret positioning stuff around OnTextChanged () is bypassed
							context.Document.UndoRedo.StartGroup(DocumentModificationType.Paste);

							// Store the insertion line
							EditPosition startEditPosition = context.Selection.FirstEditPosition;

							// Delete everything that is selected
							TextRange selectionTextRange = context.Selection.TextRange.NormalizedTextRange;
							if (!selectionTextRange.IsZeroLength)
								context.Document.DeleteText(DocumentModificationType.Paste, selectionTextRange);

							// Position at the beginning of the insertion line
							context.Selection.StartEditPosition = new EditPosition(startEditPosition.Line, 0);

							// Try to paste the text
							if (context.View.ReplaceSelectedText(DocumentModificationType.Paste, e1.Text, DocumentModificationOptions.CheckReadOnly))
								context.Selection.StartEditPosition = new EditPosition(startEditPosition.Line + 1, startEditPosition.Character);
						}
						finally {
							context.Document.UndoRedo.EndGroup();
							context.Selection.ResumeEvents();
						}
					}
				}
				else if ((clipboardDataObject != null) && clipboardDataObject.IsBlock)
					context.View.ReplaceSelectedText(DocumentModificationType.Paste, e1.Text, DocumentModificationOptions.CheckReadOnly | DocumentModificationOptions.IsBlock);
				else
					context.View.ReplaceSelectedText(DocumentModificationType.Paste, e1.Text, DocumentModificationOptions.CheckReadOnly | DocumentModificationOptions.CanApplyToBlockEdit);

				// Raise the PasteDragDrop event
				PasteDragDropEventArgs e2 = new PasteDragDropEventArgs(PasteDragDropSource.PasteComplete, clipboardData, e1.Text);
				context.SyntaxEditor.OnPasteDragDrop(e2);
			}
		}

		/// <summary>
		/// Reads the command from XmlReader.
		/// </summary>
		/// <param name="reader">An <see cref="XmlReader"/> instance to read data from.</param>
		public override void ReadFromXml(XmlReader reader) {
			string text = reader.GetAttribute("Text");
			if (text != null)
				forcedClipboardData = new DataObject(DataFormats.Text, text);
		}

		/// <summary>
		/// Writes the command to an XmlWriter.
		/// </summary>
		/// <param name="writer">An <see cref="XmlWriter"/> instance to write data to.</param>
		public override void WriteToXml(XmlWriter writer) {
			if (forcedClipboardData != null) {
				string text = null;
				// Only the Text format is saved, so data held as UnicodeText alone is not written.
				if (forcedClipboardData.GetDataPresent(DataFormats.Text))
					text = forcedClipboardData.GetData(DataFormats.Text).ToString();
				if (text != null)
					writer.WriteAttributeString("Text", text);
			}
		}
	}
}
