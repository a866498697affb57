using System;
using System.Xml;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Forms;
using QuaneniaSoftware.Drawing;

#nullable disable
namespace QuaneniaSoftware.SyntaxEditor.Commands
{
    /// <summary>
    /// Represents the command that comments out the selected lines within a <see cref="SyntaxEditor"/> object.
    /// </summary>
    public class CommentLinesCommand : EditCommand
    {
        private string commentText = null;

        /// <summary>
        /// Initializes a new instance of the <b>CommentLinesCommand</b> class.
        /// </summary>
        public CommentLinesCommand()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <b>CommentLinesCommand</b> class.
        /// </summary>
        /// <param name="commentText">The comment text to use.</param>
        public CommentLinesCommand(string commentText)
        {
            this.commentText = commentText;
        }

        /// <summary>
        /// Performs actions when the command is executed.
        /// </summary>
        /// <param name="context">An <see cref="EditCommandContext"/> that provides information and utility methods used during execution of the command.</param>
        public override void Execute(EditCommandContext context)
        {
            context.View.Focus();

            // Get the comment delimiter
            string commentText = this.commentText;
            // A null or empty delimiter given here falls back to the language's line comment
            // delimiter; if that is also empty the command does nothing.
            if (commentText == null || commentText.Length == 0)
            {
                commentText = context.Document.Language.LineCommentDelimiter;
                if (commentText == null || commentText.Length == 0)
                    return;
            }

            // Ignore if on virtual line
            if (context.View.DisplayLines.IsVirtualLine(context.Selection.FirstEditPosition.Line))
                return;

            // Determine the document lines to comment
            int firstLineIndex = context.Selection.FirstDocumentPosition.Line;
            int lastLineIndex = firstLineIndex;
            var fullLastLine = false;
            // The last line only differs from the first when the selection extends beyond the
            // first document line.
            if (!context.Document.Lines[lastLineIndex].Contains(context.Selection.LastOffset))
            {
                // A selection ending on a virtual line takes in everything up to the last document
                // line.
                if (context.View.DisplayLines.IsVirtualLine(context.Selection.LastEditPosition.Line))
                    lastLineIndex = context.Document.Lines.Count - 1;
                else
                    lastLineIndex = context.Selection.LastDocumentPosition.Line;
                if (lastLineIndex > firstLineIndex)
                {
                    // A selection ending at column 0 of a later line, other than at document end,
                    // doesn't include that line; fullLastLine makes the final selection reach past
                    // the line break instead.
                    if ((context.Selection.LastEditPosition.Character == 0) && (context.Selection.LastOffset != context.Document.Length))
                    {
                        lastLineIndex--;
                        fullLastLine = true;
                    }
                }
            }

            try
            {
                context.Selection.SuspendEvents();

                // Determine the lines to work with
                var lines = Enumerable.Range(firstLineIndex, lastLineIndex - firstLineIndex + 1).Select(i => context.Document.Lines[i]).ToArray();

                // Determine if all lines to process meet the minimum indent requirement
                int minIndentAmount = lines.Min(l => l.IndentAmount);
                // Builds the shared indentation as the document would store it; without auto
                // conversion and with TabSize 4, a minimum indent of 6 becomes one tab plus two
                // spaces.
                string indent = context.Document.AutoConvertTabsToSpaces
                    ? "".PadRight(minIndentAmount)
                    : "".PadRight(minIndentAmount / context.Document.TabSize, '\t') + "".PadRight(minIndentAmount % context.Document.TabSize);
                // Only "//" and "'" are moved past the common indentation, and only when every
                // line starts with exactly that indentation text; otherwise the delimiter goes at
                // column 0.
                bool doCommentMove = 
                    (commentText == "//" || commentText == "'") &&
                    minIndentAmount > 0 && 
                    lines.All(l => l.Text.StartsWith(indent));
                if (!doCommentMove)
                    indent = "";

                // Get the text to affect
                context.Selection.SelectRange(new TextRange(context.Document.Lines[firstLineIndex].StartOffset, context.Document.Lines[lastLineIndex].EndOffset));
                // The selected text joins lines with "\n", which the replace below relies on to
                // prefix every line.
                string text = context.View.SelectedText;

                // Affect the text
                if (doCommentMove)
                    text = string.Join("\n", lines.Select(l => indent + commentText + l.Text.Substring(indent.Length)));
                else
                {
                    // Comment all lines
                    text = commentText + text;
                    // Example: "a\nb" becomes "//a\n//b".
                    text = text.Replace("\n", "\n" + commentText);
                }

                // Replace the text
                if (context.View.ReplaceSelectedText(DocumentModificationType.CommentLines, text, DocumentModificationOptions.CheckReadOnly | DocumentModificationOptions.NoVirtualCharacterFill))
                    context.Selection.SelectRange(new TextRange(context.Document.Lines[firstLineIndex].StartOffset, context.Selection.LastOffset + (fullLastLine ? 1 : 0)));
            }
            finally
            {
                context.Selection.ResumeEvents();
            }
        }

        /// <summary>
        /// Reads data from the specified <see cref="XmlReader"/>.
        /// </summary>
        /// <param name="reader">An <see cref="XmlReader"/> that contains serialized XML data.</param>
        public override void ReadFromXml(XmlReader reader)
        {
            this.commentText = reader.GetAttribute("CommentText");
        }

        /// <summary>
        /// Writes data to the specified <see cref="XmlWriter"/>.
        /// </summary>
        /// <param name="writer">An <see cref="XmlWriter"/> to which serialized XML data is written.</param>
        public override void WriteToXml(XmlWriter writer)
        {
            // A null comment text is not written, so reading it back gives null and the language
            // delimiter is used again.
            if (this.commentText != null)
                writer.WriteAttributeString("CommentText", this.commentText);
        }
    }
}
