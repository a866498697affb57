using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor.Commands
{
	/// <summary>
	/// Provides the ability to move the caret to the start of the document.
	/// </summary>
	public class MoveToDocumentStartCommand : EditCommand
	{

		/// <summary>
		/// Executes the associated commands.
		/// </summary>
		public override void Execute(EditCommandContext context)
		{
			// Setting only StartOffset leaves an empty selection at offset 0.
			context.Selection.StartOffset = 0;
		}
	}
}
