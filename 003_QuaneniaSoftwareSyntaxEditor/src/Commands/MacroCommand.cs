using System;
using System.Collections.Generic;

namespace QuaneniaSoftware.SyntaxEditor.Commands {

	/// <summary>
	/// A recorded macro: a list of edit commands that are run in order, as one undo group.
	/// </summary>
	[Serializable()]
	public class MacroCommand : EditCommand {

		private List<EditCommand> commands = new List<EditCommand>();

		public void Add(EditCommand command) {
			this.commands.Add(command);
		}

		public int Count {
			get { return this.commands.Count; }
		}

		public EditCommand this[int index] {
			get { return this.commands[index]; }
		}

		public override bool CanRecordInMacro {
			get { return false; }
		}

		public override void Execute(EditCommandContext context) {
			foreach (EditCommand command in this.commands) {
				if (command.CanExecute(context))
					command.Execute(context);
			}
		}

	}

}
