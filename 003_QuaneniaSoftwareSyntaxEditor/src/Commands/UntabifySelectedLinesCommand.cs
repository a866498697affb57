using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor.Commands
{
	/// <summary>
	/// Provides the ability to convert tabs to spaces.
	/// </summary>
	public class UntabifySelectedLinesCommand : EditCommand
	{

		/// <summary>
		/// Executes the associated commands.
		/// </summary>
		public override void Execute(EditCommandContext context)
		{
			// Expand range so that entire lines are selected
			TextRange textRange = new TextRange(context.View.DisplayLines[context.Selection.FirstEditPosition.Line].StartOffset, context.View.DisplayLines[context.Selection.LastEditPosition.Line].EndOffset);
			if (textRange.IsZeroLength)
				return;

			try {
				context.Selection.SuspendEvents();
				context.Selection.SelectRange(textRange);
				context.View.ReplaceSelectedText(DocumentModificationType.ConvertTabsToSpaces, StringUtils.ConvertsTabsToSpaces(context.Document.GetSubstring(textRange, LineTerminator.Newline), context.Document.TabSize, true), DocumentModificationOptions.CheckReadOnly | DocumentModificationOptions.SelectInsertedText);
			}
			finally {
				context.Selection.ResumeEvents();
			}
		}

	}
}
