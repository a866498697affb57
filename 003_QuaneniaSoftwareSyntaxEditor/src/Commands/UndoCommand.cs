using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor.Commands
{
	/// <summary>
	/// Provides the ability to undo.
	/// </summary>
	public class UndoCommand : EditCommand
	{

		/// <summary>
		/// Executes the associated commands.
		/// </summary>
		public override void Execute(EditCommandContext context)
		{
			context.View.Focus();

			// Undo is blocked on a read-only document so the stored history cannot change its
			// text.
			if (context.Document.ReadOnly)
				return;

			context.Document.UndoRedo.Undo();
		}
	}
}
