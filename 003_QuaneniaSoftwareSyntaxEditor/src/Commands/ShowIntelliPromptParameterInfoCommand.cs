using QuaneniaSoftware.WinUICore.Commands;
using QuaneniaSoftware.SyntaxEditor;

namespace QuaneniaSoftware.SyntaxEditor.Commands {
	/// <summary>
	/// Shows IntelliPrompt Parameter Info.
	/// </summary>
	public class ShowIntelliPromptParameterInfoCommand : EditCommand {

		/// <summary>
		/// Handles command execution.
		/// </summary>
		/// <param name="context">A <see cref="EditCommandContext"/> instance.</param>
		public override void Execute(EditCommandContext context) {

			// Get the active language service
			SyntaxLanguage currentLanguage = context.View.GetCurrentLanguageForContext();

			// Check if parameter info is enabled
			if (currentLanguage.IntelliPromptParameterInfoSupported)
				currentLanguage.ShowIntelliPromptParameterInfo(context.SyntaxEditor);
		}
	}
}
