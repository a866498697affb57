using QuaneniaSoftware.WinUICore.Commands;
using QuaneniaSoftware.SyntaxEditor;

namespace QuaneniaSoftware.SyntaxEditor.Commands {
	/// <summary>
	/// Completes a word using the IntelliPrompt Member List window.
	/// </summary>
	public class IntelliPromptCompleteWordCommand : EditCommand {

		/// <summary>
		/// Handles command execution.
		/// </summary>
		/// <param name="context">A <see cref="EditCommandContext"/> instance.</param>
		public override void Execute(EditCommandContext context) {

			// Get the active language service
			SyntaxLanguage currentLanguage = context.View.GetCurrentLanguageForContext();

			// Check if member list completion is enabled and the document is not read-only
			if (currentLanguage.IntelliPromptMemberListSupported && !context.Selection.IsReadOnly)
				currentLanguage.IntelliPromptCompleteWord(context.SyntaxEditor);
		}
	}
}
