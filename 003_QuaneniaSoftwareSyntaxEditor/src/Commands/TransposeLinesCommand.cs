/*
 * Swaps the caret's document line with the one below it, or with the one above when the caret is
 * on the last line, then puts the caret on the lower line of the pair at its old character index.
 */
using System;
using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor.Commands
{
	/// <summary>
	/// Provides the ability to transpose two lines.
	/// </summary>
	public class TransposeLinesCommand : EditCommand
	{

		/// <summary>
		/// Executes the associated commands.
		/// </summary>
		public override void Execute(EditCommandContext context)
		{
			if (context.Document.ReadOnly || (context.Document.Lines.Count <= 1))
				return;

			if (context.View.DisplayLines.IsVirtualLine(context.Selection.EndEditPosition.Line))
				return;

			DocumentPosition documentPosition = context.Selection.EndDocumentPosition;
			// On the last line the pair shifts up by one so a following line always exists.
			if (documentPosition.Line == context.Document.Lines.Count - 1) {
				documentPosition = new DocumentPosition(documentPosition.Line - 1, documentPosition.Character);
			}

			// Get text range
			int startOffset = context.Document.Lines[documentPosition.Line].StartOffset;
			int endOffset = context.Document.Lines[documentPosition.Line + 1].EndOffset;
			// Reading with newline terminators and splitting on the newline yields the two lines,
			// which are rejoined in reverse order.
			string[] transposedText = context.Document.GetSubstring(startOffset, endOffset - startOffset, LineTerminator.Newline).Split('\n');

			try {
				context.Selection.SuspendEvents();
				context.Document.ReplaceText(DocumentModificationType.TransposeLines, startOffset, endOffset - startOffset, transposedText[1] + "\n" + transposedText[0], DocumentModificationOptions.None, new WeakReference(context.View));
				context.SyntaxEditor.Caret.Offset = context.Document.PositionToOffset(new DocumentPosition(documentPosition.Line + 1, documentPosition.Character));
			}
			finally {
				context.Selection.ResumeEvents();
			}
		}
	}
}
