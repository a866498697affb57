using System;
using System.Xml;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Windows.Forms;
using QuaneniaSoftware.Drawing;

#nullable disable
namespace QuaneniaSoftware.SyntaxEditor.Commands
{
    /// <summary>
    /// Represents the command that changes the casing of the selected text.
    /// </summary>
    public class ChangeCharacterCasingCommand : EditCommand
    {
        /// <summary>
        /// Normal means title casing: the first letter of each run of letters is upper-cased and
        /// the rest are left as they are.
        /// </summary>
        private CharacterCasing casing;
        
        /// <summary>
        /// Initializes a new instance of the <b>ChangeCharacterCasingCommand</b> class.
        /// </summary>
        public ChangeCharacterCasingCommand()
            : this(CharacterCasing.Lower)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <b>ChangeCharacterCasingCommand</b> class.
        /// </summary>
        /// <param name="casing">A <see cref="CharacterCasing"/> value.</param>
        public ChangeCharacterCasingCommand(CharacterCasing casing)
        {
            this.casing = casing;
        }

        /// <summary>
        /// Performs actions when the command is executed.
        /// </summary>
        /// <param name="context">An <see cref="EditCommandContext"/> that provides information and utility methods used during execution of the command.</param>
        public override void Execute(EditCommandContext context)
        {
            context.View.Focus();
            EditPositionRange editPositionRange = context.Selection.EditPositionRange;
            SelectionModes selectionMode = context.Selection.Mode;
            var retainSelection = false;

            // Create a selection if we don't have one
            if (context.Selection.Length == 0)
            {
                // Make sure there's a next character before we act
                if (context.Selection.EndOffset == context.Document.Length)
                    return;
                if (context.View.IsEditPositionVirtual(editPositionRange.EndPosition, false))
                    return;
                context.Selection.SelectRange(new TextRange(context.Selection.EndOffset, context.Selection.EndOffset + 1));
            }
            else
                retainSelection = true;

            // Get the text of interest
            string text = context.View.SelectedText;

            // Transform the text
            switch (casing)
            {
                case CharacterCasing.Upper:
                    // ToUpper and ToLower use the current culture's casing rules.
                    text = text.ToUpper();
                    break;
                case CharacterCasing.Lower:
                    text = text.ToLower();
                    break;
                default:

                    // Determine if we start at a word boundary
                    bool atWordBoundary = true;
                    // A word boundary is detected by looking at the character just before the
                    // selection, so a selection starting mid-word doesn't capitalize its first
                    // letter.
                    if (context.Selection.FirstOffset > 0)
                        atWordBoundary = !Char.IsLetter(context.Document[context.Selection.FirstOffset - 1]);

                    // Transform the string
                    StringBuilder textBuilder = new StringBuilder();
                    // Example: "hello wORLD" becomes "Hello WORLD", because letters after the
                    // first in a word are kept as they are.
                    foreach (char character in text)
                    {
                        if (Char.IsLetter(character))
                        {
                            if (atWordBoundary)
                            {
                                atWordBoundary = false;
                                textBuilder.Append(Char.ToUpper(character));
                            }
                            else
                                textBuilder.Append(character);
                        }
                        else
                        {
                            atWordBoundary = true;
                            textBuilder.Append(character);
                        }
                    }
                    text = textBuilder.ToString();

                    break;
            }

            // Modify the selected text
            try
            {
                // Events are suspended so the replace and the reselection below raise selection
                // change notifications only once, on resume.
                context.Selection.SuspendEvents();

                // Ignore virtual characters
                if (context.View.ReplaceSelectedText(DocumentModificationType.ChangeCase, text, DocumentModificationOptions.CheckReadOnly | DocumentModificationOptions.NoVirtualCharacterFill) && retainSelection)
                    context.Selection.SelectRange(editPositionRange, selectionMode, false);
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
            // A missing or unknown attribute falls back to Lower, the same default as the
            // parameterless constructor.
            switch (reader.GetAttribute("Casing"))
            {
                case "Normal":
                    this.casing = CharacterCasing.Normal;
                    break;
                case "Upper":
                    this.casing = CharacterCasing.Upper;
                    break;
                default:
                    this.casing = CharacterCasing.Lower;
                    break;
            }
        }

        /// <summary>
        /// Writes data to the specified <see cref="XmlWriter"/>.
        /// </summary>
        /// <param name="writer">An <see cref="XmlWriter"/> to which serialized XML data is written.</param>
        public override void WriteToXml(XmlWriter writer)
        {
            // Writes the enum name, which ReadFromXml maps back for Normal, Upper and Lower.
            writer.WriteAttributeString("Casing", this.casing.ToString());
        }
    }
}
