using System.ComponentModel;
using System.Windows.Forms;
using QuaneniaSoftware.SyntaxEditor.Commands;

namespace QuaneniaSoftware.SyntaxEditor
{
	/// <summary>
	/// Provides event data for the <see cref="SyntaxEditor.KeyTyped" /> event.
	/// </summary>
	public class KeyTypedEventArgs : CancelEventArgs
	{
		private EditCommand command;
		private char keyChar;
		private Keys keyData;
		private bool overwrite;

		/// <summary>
		/// Initializes a new instance of the <see cref="KeyTypedEventArgs" /> class.
		/// </summary>
		/// <param name="keyData">A <see cref="Keys" /> value that represents the key data for the key.</param>
		/// <param name="keyChar">A <see cref="Char" /> value of the pressed key.</param>
		/// <param name="overwrite">A <see cref="Boolean" /> value indicating whether the text will be inserted or overwritten.</param>
		/// <param name="command">An <see cref="EditCommand" /> that represents the command that will be executed.</param>
		public KeyTypedEventArgs(Keys keyData, char keyChar, bool overwrite, EditCommand command)
		{
			this.keyData = keyData;
			this.keyChar = keyChar;
			this.overwrite = overwrite;
			this.command = command;
		}

		/// <summary>
		/// Gets the <see cref="EditCommand" /> that was executed as a result of the user's action.
		/// </summary>
		/// <value>An <see cref="EditCommand"/> that represents the command executed as a result of the user's action.</value>
		public EditCommand Command
		{
			get { return this.command; }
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
		/// Gets a value indicating whether the text will be inserted or overwritten.
		/// </summary>
		/// <value>A <see cref="Boolean" /> indicating whether the text will be inserted or overwritten.</value>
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
			// A KeyChar of zero, which means the key produced no character, is shown as "(None)"
			// rather than as a control character.
			return "KeyTypedEventArgs{" + string.Format("KeyData={0};KeyChar={1};Overwrite={2}", keyData, (keyChar == (char)0) ? "(None)" : keyChar.ToString(), overwrite) + "}";
		}
	}
}
