using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor.Commands
{
	/// <summary>
	/// Provides the ability to move the caret to the end of the document.
	/// </summary>
	public class MoveToDocumentEndCommand : EditCommand
	{

		/// <summary>
		/// Executes the associated commands.
		/// </summary>
		public override void Execute(EditCommandContext context)
		{
			// Setting only StartOffset leaves an empty selection at the document end.
			context.Selection.StartOffset = context.Document.Length;
		}
	}
}
