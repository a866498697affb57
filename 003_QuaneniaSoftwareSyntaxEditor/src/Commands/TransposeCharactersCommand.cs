/*
 * Swaps the two characters around the caret within one document line, so "abc" with the caret
 * after "a" becomes "bac".
 */
using System;
using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor.Commands
{
	/// <summary>
	/// Provides the ability to transpose two characters.
	/// </summary>
	public class TransposeCharactersCommand : EditCommand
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
			// At a line start the pair is the first two characters, at a line end the last two;
			// empty and one-character lines are left alone.
			if (textStream.IsAtDocumentLineStart) {
				if (textStream.IsAtDocumentLineEnd)
					return;

				textStream.ReadCharacter();
				if (textStream.IsAtDocumentLineEnd)
					return;
			}
			else if (textStream.IsAtDocumentLineEnd) {
				textStream.ReadCharacterReverse();
				if (textStream.IsAtDocumentLineStart)
					return;
			}

			int offset = textStream.Offset;
			context.Document.ReplaceText(DocumentModificationType.TransposeCharacters, offset - 1, 2, (context.Document[offset]).ToString() + context.Document[offset - 1].ToString(), DocumentModificationOptions.CheckReadOnly, new WeakReference(context.View));
		}
	}
}
