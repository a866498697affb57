using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor.Commands
{
	/// <summary>
	/// Provides the ability to redo.
	/// </summary>
	public class RedoCommand : EditCommand
	{

		/// <summary>
		/// Executes the associated commands.
		/// </summary>
		public override void Execute(EditCommandContext context)
		{
			context.View.Focus();

			// Redo is blocked on a read-only document so the stored history cannot change its
			// text.
			if (context.Document.ReadOnly)
				return;

			context.Document.UndoRedo.Redo();
		}
	}
}
