using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor.Commands
{
	/// <summary>
	/// Provides the ability to replace occurrances of multiple spaces with tabs.
	/// </summary>
	public class TabifySelectedLinesCommand : EditCommand
	{

		/// <summary>
		/// Executes the associated commands.
		/// </summary>
		public override void Execute(EditCommandContext context)
		{
			// Expand range so that entire lines are selected
			TextRange textRange = new TextRange(context.View.DisplayLines[context.Selection.FirstEditPosition.Line].StartOffset, context.View.DisplayLines[context.Selection.LastEditPosition.Line].EndOffset);
			// An empty range has no text to convert, so the command stops before anything is
			// changed.
			if (textRange.IsZeroLength)
				return;

			try {
				context.Selection.SuspendEvents();
				// The range covers whole lines, so spaces are converted from each line's start.
				context.Selection.SelectRange(textRange);
				// Text is read with "\n" line terminators before conversion, and the new text is
				// selected after the replace.
				context.View.ReplaceSelectedText(DocumentModificationType.ConvertSpacesToTabs, StringUtils.ConvertSpacesToTabs(context.Document.GetSubstring(textRange, LineTerminator.Newline), context.Document.TabSize, true), DocumentModificationOptions.CheckReadOnly | DocumentModificationOptions.SelectInsertedText);
			}
			finally {
				context.Selection.ResumeEvents();
			}
		}

	}
}
