using System;

namespace QuaneniaSoftware.SyntaxEditor
{
	/// <summary>
	/// Provides data for the event fired when a user interface command has been recognized as partially or fully implemented.
	/// </summary>
	internal class UserInterfaceCommandEventArgs : EventArgs
	{
		/// <summary>
		/// One or more command values recognized together, passed in as a single value.
		/// </summary>
		private UserInterfaceCommands commands; // The commands

		/// <summary>
		/// Initializes a new instance of the <see cref="UserInterfaceCommandEventArgs"/> class.
		/// </summary>
		/// <param name="commands">The commands being recognized.</param>
		public UserInterfaceCommandEventArgs(UserInterfaceCommands commands) : base()
		{
			this.commands = commands;
		} // UserInterfaceCommandEventArgs
		
		/// <summary>
		/// Gets the commands being recognized.
		/// </summary>
		/// <value>One or more of the <see cref="UserInterfaceCommands"/> values.</value>
		public UserInterfaceCommands Commands
		{
			get
			{
				return commands;
			}
		} // Commands

	} // UserInterfaceCommandEventArgs
}
