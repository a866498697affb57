/*
 * Swaps the word at or before the caret with the next word after it, as one undoable edit. Words
 * are found by moving a text stream between word starts and skipping any word not beginning with a
 * letter or digit.
 */
using System;
using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor.Commands
{
	/// <summary>
	/// Provides the ability to transpose two words.
	/// </summary>
	public class TransposeWordsCommand : EditCommand
	{

		/// <summary>
		/// Executes the associated commands.
		/// </summary>
		public override void Execute(EditCommandContext context)
		{
			context.View.Focus();

			if (context.Document.ReadOnly)
				return;

			TextStream textStream = context.Document.GetTextStream(context.Selection.EndOffset);
			textStream.GoToCurrentWordStart();
			// Punctuation or whitespace at the word start makes the search step back to earlier
			// word starts until one begins with a letter or digit.
			if (!char.IsLetterOrDigit(textStream.Character)) {
				while (!textStream.IsAtDocumentStart) {
					textStream.GoToPreviousWordStart();
					if (char.IsLetterOrDigit(textStream.Character))
						break;
				}
			}
			if (!char.IsLetterOrDigit(textStream.Character))
				return;
			int firstStartOffset = textStream.Offset;
			textStream.GoToCurrentWordEnd();
			TextRange firstRange =  new TextRange(firstStartOffset, textStream.Offset);
			textStream.GoToNextWordStart();
			if (!char.IsLetterOrDigit(textStream.Character)) {
				while (!textStream.IsAtDocumentEnd) {
					textStream.GoToNextWordStart();
					if (char.IsLetterOrDigit(textStream.Character))
						break;
				}
			}
			if (!char.IsLetterOrDigit(textStream.Character))
				return;
			int secondStartOffset = textStream.Offset;
			textStream.GoToCurrentWordEnd();
			TextRange secondRange = new TextRange(secondStartOffset, textStream.Offset);

			// If either word lies in read-only text, nothing changes.
			if ((context.Document.IsTextRangeReadOnly(firstRange)) || (context.Document.IsTextRangeReadOnly(secondRange)))
				return;

			try {
				context.Selection.SuspendEvents();
				context.Document.UndoRedo.StartGroup(DocumentModificationType.TransposeWords);

				string firstText = context.Document.GetSubstring(firstRange);
				string secondText = context.Document.GetSubstring(secondRange);
				// The second word is deleted first so the first word's offsets stay valid; after
				// the first is replaced, the insertion point shifts by the length difference. For
				// "ab cdef": deleting gives "ab ", replacing gives "cdef ", and inserting "ab" at
				// 3 + (4 - 2) = 5 gives "cdef ab".
				context.Document.DeleteText(DocumentModificationType.TransposeWords, secondRange.FirstOffset, secondRange.AbsoluteLength, DocumentModificationOptions.None, new WeakReference(context.View));
				context.Document.ReplaceText(DocumentModificationType.TransposeWords, firstRange.FirstOffset, firstRange.AbsoluteLength, secondText, DocumentModificationOptions.None, new WeakReference(context.View));
				context.Document.InsertText(DocumentModificationType.TransposeWords, secondRange.StartOffset + (secondRange.Length - firstRange.Length), firstText, DocumentModificationOptions.None, new WeakReference(context.View));
			}
			finally {
				context.Document.UndoRedo.EndGroup();
				context.Selection.ResumeEvents();
			}
		}
	}
}
