/*
 * Swaps the case of each letter in the selection, or of the one character after the caret when
 * nothing is selected, replacing the text in one edit. Non-letters pass through unchanged, so
 * "aB1" becomes "Ab1".
 */
using System;
using System.Text;
using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor.Commands
{
	/// <summary>
	/// Provides the ability to toggle character casing.
	/// </summary>
	public class ToggleCharacterCasingCommand : EditCommand
	{

		/// <summary>
		/// Executes the associated commands.
		/// </summary>
		public override void Execute(EditCommandContext context)
		{
			context.View.Focus();

			EditPositionRange editPositionRange = context.Selection.EditPositionRange;
			SelectionModes previousMode = context.Selection.Mode;
			bool restoreSelection = false;

			// Single character case toggle
			if (context.Selection.Length == 0) {
				// With an empty selection, nothing happens at the document end or in virtual
				// space, where there is no character to toggle.
				if (context.Selection.EndOffset == context.Document.Length)
					return;
				if (context.View.IsEditPositionVirtual(editPositionRange.EndPosition, false))
					return;
				context.Selection.SelectRange(new TextRange(context.Selection.EndOffset, context.Selection.EndOffset + 1));
			}
			else
				restoreSelection = true;

			// Get text and create returned text
			string text = context.View.SelectedText;
			System.Text.StringBuilder returnedText = new System.Text.StringBuilder();
			foreach (char itemCharacter in text) {
				// Any letter that is not uppercase becomes uppercase.
				if (char.IsLetter(itemCharacter)) {
					returnedText.Append(char.IsUpper(itemCharacter) ? char.ToLower(itemCharacter) : char.ToUpper(itemCharacter));
				}
				else {
					returnedText.Append(itemCharacter);
				}
			}

			// Perform replacement
			try {
				context.Selection.SuspendEvents();
				// Only a non-empty selection is restored, with its original range and mode such as
				// block, and only if the replacement succeeded.
				if (context.View.ReplaceSelectedText(DocumentModificationType.ToggleCase, returnedText.ToString(), DocumentModificationOptions.CheckReadOnly | DocumentModificationOptions.NoVirtualCharacterFill))
					if (restoreSelection) {
						context.Selection.SelectRange(editPositionRange, previousMode, false);
					}
			}
			finally {
				context.Selection.ResumeEvents();
			}
		}
	}
}
