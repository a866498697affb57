using QuaneniaSoftware.Drawing;
using System;
using System.Windows.Forms;
using System.Xml;
using Range = QuaneniaSoftware.Drawing.Range;

namespace QuaneniaSoftware.SyntaxEditor.Commands
{
	/// <summary>
	/// Provides the ability to insert the pressed character in 'overwrite' or 'insert' mode.
	/// </summary>
	public class TypingCommand : EditCommand
	{
		// Fields
		private char keyChar;
		private bool overwrite = false;

		/// <summary>
		/// Initializes a new instance of the <c>TypingCommand</c> class.
		/// </summary>
		public TypingCommand()
			: base()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <c>TypingCommand</c> class.
		/// </summary>
		/// <param name="keyChar">The character that has been typed.</param>
		/// <param name="overwrite">A value indicating whether overwrite mode is enabled.</param>
		public TypingCommand(char keyChar, bool overwrite)
			: base()
		{
			this.keyChar = keyChar;
			this.overwrite = overwrite;
		}

		/// <summary>
		/// Executes the associated commands.
		/// </summary>
		public override void Execute(EditCommandContext context)
		{
			context.View.Focus();
			
			// A null character or a control character is never inserted as text.
			if ((keyChar == 0) || char.IsControl(keyChar))
				return;

			#region Typing

			try {
				context.Selection.SuspendEvents();
				Func<int, Range, Range> characterRangeModifier = null;

				// In overwrite mode an empty selection grows by one character, so the typed
				// character replaces the one after the caret.
				if (overwrite && (context.Selection.IsZeroLength)) {
					context.Selection.EndEditPosition = new EditPosition(context.Selection.EndEditPosition.Line, context.Selection.EndEditPosition.Character + 1);
				}

				// In block edits, each line's empty range likewise grows by one character when
				// overwrite mode is on.
				characterRangeModifier = delegate(int displayLineIndex, Range characterRange) {
					if ((characterRange.Length == 0) && (context.View.SyntaxEditor.OverwriteMode))
						characterRange = new Range(characterRange.Min, characterRange.Max + 1);
					return characterRange;
				};

				// CanApplyToBlockEdit allows one key press to type into every line of a block
				// selection.
				context.View.ReplaceSelectedText(DocumentModificationType.Typing, keyChar.ToString(), DocumentModificationOptions.CheckReadOnly | DocumentModificationOptions.CanApplyToBlockEdit, characterRangeModifier);
			}
			finally {
				context.Selection.ResumeEvents();
			}

			#endregion
		}


		/// <summary>
		/// Gets the Unicode character associated with the command.
		/// </summary>
		/// <value>The Unicode character associated with the command.</value>
		public char KeyChar {
			get { return this.keyChar; }
		}

		/// <summary>
		/// Gets a value indicating whether overwrite mode is enabled.
		/// </summary>
		/// <value><b>true</b> if overwrite mode is enabled; otherwise, <b>false</b>.</value>
		public bool Overwrite {
			get { return this.overwrite; }
		}


		/// <summary>
		/// Reads the properties of the command from an XML stream.
		/// </summary>
		public override void ReadFromXml(XmlReader reader)
		{
			// KeyChar must be present and not empty, or indexing [0] throws.
			this.keyChar = reader.GetAttribute("KeyChar")[0];
			// A missing Overwrite attribute is read as false.
			this.overwrite = Convert.ToBoolean(reader.GetAttribute("Overwrite"));
		}

		/// <summary>
		/// Writes the properties of the object to an XML text stream.
		/// </summary>
		public override void WriteToXml(XmlWriter writer)
		{
			writer.WriteAttributeString("KeyChar", this.keyChar.ToString());
			writer.WriteAttributeString("Overwrite", this.overwrite.ToString());
		}
	}
}
