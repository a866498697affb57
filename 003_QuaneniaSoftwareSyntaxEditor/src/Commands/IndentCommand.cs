using System;
using System.Xml;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Forms;
using QuaneniaSoftware.Drawing;

#nullable disable
namespace QuaneniaSoftware.SyntaxEditor.Commands
{
    /// <summary>
    /// Represents the command that indents the selected block of text within an <see cref="SyntaxEditor"/> object.
    /// </summary>
    public class IndentCommand : EditCommand
    {
        private bool isFromKeyTyping = false;

        /// <summary>
        /// Initializes a new instance of the <b>IndentCommand</b> class.
        /// </summary>
        public IndentCommand()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <b>IndentCommand</b> class.
        /// </summary>
        /// <param name="isFromKeyTyping">A value indicating whether the indent was initiated from key typing.</param>
        public IndentCommand(bool isFromKeyTyping)
        {
            this.isFromKeyTyping = isFromKeyTyping;
        }

        /// <summary>
        /// Performs actions when the command is executed.
        /// </summary>
        /// <param name="context">An <see cref="EditCommandContext"/> that provides information and utility methods used during execution of the command.</param>
        public override void Execute(EditCommandContext context)
        {
            context.View.Focus();

            // Blocks always indent by tabs
            if (context.Selection.Mode == SelectionModes.Block)
            {
                // If there are multiple lines selected...
                EditPositionRange editPositionRange = context.Selection.EditPositionRange;
                if (editPositionRange.Lines > 1)
                {
                    // Insert tab text only
                    string tabText = context.View.GetIndentationString(context.Selection.EndOffset);
                    context.View.ReplaceSelectedText(DocumentModificationType.Indent, tabText, DocumentModificationOptions.CheckReadOnly | DocumentModificationOptions.CanApplyToBlockEdit);
                    return;
                }
            }

            // Get out if the selection is already read-only
            if (context.Document.IsTextRangeReadOnly(context.Selection.TextRange))
                return;

            // Handle typing on a single line
            if (isFromKeyTyping)
            {
                EditPositionRange editPositionRange = context.Selection.EditPositionRange;
                // Typing Tab with the selection on one line replaces it with indentation instead
                // of indenting the line.
                if (editPositionRange.Lines == 1)
                {
                    string tabText = context.View.GetIndentationString(context.Selection.FirstOffset);
                    context.View.ReplaceSelectedText(DocumentModificationType.Typing, tabText, DocumentModificationOptions.CheckReadOnly);
                    return;
                }
            }

            // Initialize
            int originalStartOffset = context.Selection.StartOffset;
            int originalEndOffset = context.Selection.EndOffset;
            int firstOffset = context.Selection.FirstOffset;
            int lastOffset = context.Selection.LastOffset;
            // Display line indexes are compared too, so a selection on one display line still
            // counts as a single line.
            int firstDisplayLine = context.View.DisplayLines.IndexOf(firstOffset);
            int lastDisplayLine = context.View.DisplayLines.IndexOf(lastOffset);

            // Handle typing on a single line
            if ((isFromKeyTyping) && (firstDisplayLine == lastDisplayLine))
            {
                string tabText = context.View.GetIndentationString(firstOffset);
                context.View.ReplaceSelectedText(DocumentModificationType.Typing, tabText, DocumentModificationOptions.CheckReadOnly);
                return;
            }

            try
            {
                context.View.GetIndentationString(-1);
                context.Selection.SuspendEvents();
                // Parsing is suspended and all inserts go into one undo group, so a single undo
                // reverts every line; the finally block releases them in reverse order.
                context.Document.SuspendParsing();
                context.Document.UndoRedo.StartGroup(DocumentModificationType.Indent, context.Selection.TextRange);

                // Get the offset of the start of the line
                int firstDocumentLine = context.Document.Lines.IndexOf(firstOffset);
                int lastDocumentLine = context.Document.Lines.IndexOf(lastOffset);
                int lineStartOffset = context.Document.Lines[firstDocumentLine].StartOffset;
                bool atFirstLineStart = (lineStartOffset == firstOffset);

                // Get offset of end of selection (possibly extended to the line start)
                int endOffset = 0;
                // With no selection the caret's whole line is indented; a selection ending at
                // column 0 of a line leaves that line out, and the loop below skips its last
                // entry.
                bool extendedToLineEnd = ((originalStartOffset == originalEndOffset) || (context.Document.Lines[lastDocumentLine].StartOffset != lastOffset));
                if (originalStartOffset == originalEndOffset)
                    endOffset = context.Document.Lines[lastDocumentLine].EndOffset;
                else if (extendedToLineEnd)
                    endOffset = context.Selection.LastOffset;
                else
                    endOffset = context.Document.Lines[lastDocumentLine].StartOffset;

                // Indent all lines 
                int indentationLength = 0;
                string[] lineTexts = context.Document.GetSubstring(lineStartOffset, endOffset - lineStartOffset, LineTerminator.Newline).Split('\n');
                // Line start offsets are read again on each pass because earlier inserts have
                // shifted them.
                for (int i = 0; i < lineTexts.Length - (extendedToLineEnd ? 0 : 1); i++)
                {
                    // Empty lines get no indentation.
                    if (lineTexts[i].Length > 0)
                    {
                        string indentationText = (context.Document.AutoConvertTabsToSpaces ? new String(' ', context.Document.TabSize) : "\t");
                        // Example: with auto conversion and TabSize 4, three non-empty lines give
                        // an indentationLength of 12.
                        indentationLength += indentationText.Length;
                        context.Document.InsertText(DocumentModificationType.Indent, context.Document.Lines.GetLineStartOffset(firstDocumentLine + i), indentationText, DocumentModificationOptions.CheckReadOnly);
                    }
                }

                // Select text
                if (originalStartOffset <= originalEndOffset)
                    context.Selection.SelectRange(new TextRange(originalStartOffset + (atFirstLineStart ? 0 : (context.Document.AutoConvertTabsToSpaces ? context.Document.TabSize : 1)), originalEndOffset + indentationLength));
                else
                    context.Selection.SelectRange(new TextRange(originalStartOffset + indentationLength, originalEndOffset + (atFirstLineStart ? 0 : (context.Document.AutoConvertTabsToSpaces ? context.Document.TabSize : 1))));
            }
            finally
            {
                context.Document.UndoRedo.EndGroup();
                context.Document.ResumeParsing();
                context.Selection.ResumeEvents();
            }
        }

        /// <summary>
        /// Reads data from the specified <see cref="XmlReader"/>.
        /// </summary>
        /// <param name="reader">An <see cref="XmlReader"/> that contains serialized XML data.</param>
        public override void ReadFromXml(XmlReader reader)
        {
            // A missing attribute reads as false, because Convert.ToBoolean returns false for
            // null; any other text that isn't a boolean throws.
            this.isFromKeyTyping = Convert.ToBoolean(reader.GetAttribute("IsFromKeyTyping"));
        }

        /// <summary>
        /// Writes data to the specified <see cref="XmlWriter"/>.
        /// </summary>
        /// <param name="writer">An <see cref="XmlWriter"/> to which serialized XML data is written.</param>
        public override void WriteToXml(XmlWriter writer)
        {
            writer.WriteAttributeString("IsFromKeyTyping", this.isFromKeyTyping.ToString());
        }
    }
}
