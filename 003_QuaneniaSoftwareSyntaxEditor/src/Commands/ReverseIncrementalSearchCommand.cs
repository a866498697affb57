using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor.Commands
{
	/// <summary>
	/// Provides the ability to search.
	/// </summary>
	public class ReverseIncrementalSearchCommand : EditCommand
	{

		/// <summary>
		/// Executes the associated commands.
		/// </summary>
		public override void Execute(EditCommandContext context)
		{
			context.View.Focus();
			// True makes the incremental search run backwards, which sets this command apart from
			// forward search.
			context.View.FindReplace.IncrementalSearch.PerformSearch(true);
		}
	}
}
