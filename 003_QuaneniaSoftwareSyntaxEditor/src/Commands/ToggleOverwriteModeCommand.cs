using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor.Commands
{
	/// <summary>
	/// Provides the ability to toggle the overwrite mode.
	/// </summary>
	public class ToggleOverwriteModeCommand : EditCommand
	{
		/// <summary>
		/// Executes the associated commands.
		/// </summary>
		public override void Execute(EditCommandContext context)
		{
			// This only switches the editor-wide mode; no document text changes.
			context.SyntaxEditor.OverwriteMode = !context.SyntaxEditor.OverwriteMode;
		}
	}
}
