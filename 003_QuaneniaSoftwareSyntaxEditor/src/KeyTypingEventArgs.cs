using System.ComponentModel;
using System.Windows.Forms;
using QuaneniaSoftware.SyntaxEditor.Commands;

namespace QuaneniaSoftware.SyntaxEditor
{
	/// <summary>
	/// Provides event data for the <see cref="SyntaxEditor.KeyTyping" /> event.
	/// </summary>
	public class KeyTypingEventArgs : CancelEventArgs
	{
		private EditCommand command;
		private char keyChar;
		private Keys keyData;
		private bool overwrite;

		/// <summary>
		/// Initializes a new instance of the <see cref="KeyTypingEventArgs" /> class.
		/// </summary>
		/// <param name="keyData">A <see cref="Keys" /> value that represents the key data for the key.</param>
		/// <param name="keyChar">A <see cref="Char" /> value of the pressed key.</param>
		/// <param name="overwrite">A <see cref="Boolean" /> value indicating whether the text will be inserted or overwritten.</param>
		public KeyTypingEventArgs(Keys keyData, char keyChar, bool overwrite)
		{
			this.keyData = keyData;
			this.keyChar = keyChar;
			this.overwrite = overwrite;
		}

		/// <summary>
		/// Gets a value that represents the <see cref="EditCommand" /> to execute as a result of the user's action.
		/// </summary>
		/// <value>An <see cref="EditCommand" /> that represents the command to execute as a result of the user's action.</value>
		public EditCommand Command
		{
			get { return this.command; }
			set { this.command = value; }
		}

		/// <summary>
		/// Gets a value that represents the character of the key that was pressed.
		/// </summary>
		/// <value>A <see cref="Char" /> value that represents the character of the key that was pressed.</value>
		public char KeyChar
		{
			get { return this.keyChar; }
		}

		/// <summary>
		/// Gets a value that represents the key data for the key that was pressed.
		/// </summary>
		/// <value>A <see cref="Keys" /> value that represents the key data for the key that was pressed.</value>
		public Keys KeyData
		{
			get { return this.keyData; }
		}

		/// <summary>
		/// Gets a value indicating whether the next keystroke should insert or overwrite text.
		/// </summary>
		/// <value>A <see cref="Boolean" /> indicating whether the next keystroke should insert or overwrite text.</value>
		/// <remarks>This value can be affected by the <see cref="P:QuaneniaSoftware.SyntaxEditor.SyntaxEditor.OvertypeMode" />.</remarks>
		public bool Overwrite
		{
			get { return this.overwrite; }
		}

		/// <summary>
		/// Returns a value that represents the current object.
		/// </summary>
		/// <returns>A string that represents the object.</returns>
		public override string ToString()
		{
			// A KeyChar of zero is shown as "(None)", matching KeyTypedEventArgs.
			return "KeyTypingEventArgs{" + string.Format("KeyData={0};KeyChar={1};Overwrite={2}", this.keyData, (keyChar == (char)0) ? "(None)" : keyChar.ToString(), overwrite) + "}";
		}
	}
}
