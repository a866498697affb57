using System;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace QuaneniaSoftware.SyntaxEditor.Commands
{
	/// <summary>
	/// Provides the ability to uncomment the selected lines.
	/// </summary>
	public class UncommentLinesCommand : EditCommand
	{

		// Fields
		private string commentText;

		/// <summary>
		/// Initializes a new instance of the <c>UncommentLinesCommand</c> class.
		/// </summary>
		public UncommentLinesCommand()
			: base()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <c>UncommentLinesCommand</c> class.
		/// </summary>
		/// <param name="commentText">The comment delimiter text to remove.</param>
		public UncommentLinesCommand(string commentText)
			: base()
		{
			this.commentText = commentText;
		}

		/// <summary>
		/// Peeks into the given text stream to the given character count.
		/// Does not move the text stream offset.
		/// </summary>
		/// <param name="stream">The text stream for peek into.</param>
		/// <param name="maxCharCount">The maximum number of characters to read from the current offset.</param>
		/// <returns>The text that was peeked into.</returns>
		private string PeekText(TextStream stream, int maxCharCount)
		{
			if (!stream.IsAtDocumentEnd) {
				// The count is capped at the text left, so a peek near the end returns fewer
				// characters than asked.
				int charCount = Math.Min(maxCharCount, stream.Length - stream.Offset);
				return stream.Document.GetSubstring(stream.Offset, charCount);
			}

			return string.Empty;
		}

		/// <summary>
		/// Executes the associated commands.
		/// </summary>
		public override void Execute(EditCommandContext context)
		{
			context.View.Focus();
			string commentText = this.commentText;
			// A null or empty delimiter falls back to the language's line comment delimiter; if
			// that is empty too, nothing is done.
			if (commentText == null || commentText.Length == 0) {
				commentText = context.Document.Language.LineCommentDelimiter;
				if (commentText == null || commentText.Length == 0)
					return;
			}

			// A selection starting on a virtual line has no document text to uncomment.
			if (context.View.DisplayLines.IsVirtualLine(context.Selection.FirstEditPosition.Line))
				return;

			// Find first selected line
			int firstLine = context.Selection.FirstDocumentPosition.Line;

			// Expand range so that entire lines are selected
			int lastLine = firstLine;
			bool restoreSelection = false;
			// When the selection ends past the first line, the range is widened to the end
			// position's line.
			if (!context.Document.Lines[lastLine].Contains(context.Selection.LastOffset)) {
				// A selection ending on a virtual line runs to the last document line.
				if (context.View.DisplayLines.IsVirtualLine(context.Selection.LastEditPosition.Line))
					lastLine = context.Document.Lines.Count - 1;
				else
					lastLine = context.Selection.LastDocumentPosition.Line;

				if (lastLine > firstLine) {
					// An end at column 0 of a later line leaves that line out, unless the
					// selection runs to the document end.
					if (context.Selection.LastEditPosition.Character == 0) {
						if (context.Selection.LastOffset != context.Document.Length) {
							lastLine--;
							// This marks that the selection ended at column 0 of the excluded
							// line, so one is added to the end offset when the selection is
							// restored.
							restoreSelection = true;
						}
					}
				}
			}

			// Get the selected text
			string selectedText = context.Document.GetSubstring(context.Document.Lines[firstLine].StartOffset, context.Document.Lines[lastLine].EndOffset - context.Document.Lines[firstLine].StartOffset);
			StringBuilder returnedText = new StringBuilder();

			// Loop through each character and remove the first comment delimiter of each line
			bool foundText = false;
			// Only the first delimiter on each line is removed, and only if nothing but spaces or
			// tabs comes before it.
			for (int i = 0; i < selectedText.Length; i++) {
				if ((!foundText) && (i + commentText.Length <= selectedText.Length) && (selectedText.Substring(i, commentText.Length) == commentText)) {
					foundText = true;
					// Minus one because the loop's own increment passes the last delimiter
					// character.
					i += commentText.Length - 1;
				}
				else {
					char itemChar = selectedText[i];
					switch (itemChar) {
						case '\n':
							foundText = false;
							break;

						case '\t':
						case ' ':
							break;

						default:
							// Any other character before a delimiter means that line's delimiter
							// stays.
							foundText = true;
							break;
					}
					returnedText.Append(itemChar);
				}
			}

			// Nothing changed
			if (selectedText.Length == returnedText.Length)
				return;

			try {
				context.Selection.SuspendEvents();

				// Select the entire lines
				context.Selection.SelectRange(new TextRange(context.Document.Lines[firstLine].StartOffset, context.Document.Lines[lastLine].EndOffset));

				// Replace the selected text
				context.View.ReplaceSelectedText(DocumentModificationType.UncommentLines, returnedText.ToString(), DocumentModificationOptions.CheckReadOnly | DocumentModificationOptions.NoVirtualCharacterFill);
				// The new selection covers the edited lines, plus one character when the excluded
				// line was counted.
				context.Selection.SelectRange(new TextRange(context.Document.Lines[firstLine].StartOffset, context.Selection.LastOffset + (restoreSelection ? 1 : 0)));
			}
			finally {
				context.Selection.ResumeEvents();
			}
		}

		/// <summary>
		/// Reads the properties of the command from an XML stream.
		/// </summary>
		public override void ReadFromXml(XmlReader reader)
		{
			this.commentText = reader.GetAttribute("CommentText");
		}

		/// <summary>
		/// Writes the properties of the object to an XML text stream.
		/// </summary>
		public override void WriteToXml(XmlWriter writer)
		{
			// The attribute is written only when set, so reading back gives null and the language
			// default is used.
			if (this.commentText != null)
				 writer.WriteAttributeString("CommentText", this.commentText);
		}

	}
}
