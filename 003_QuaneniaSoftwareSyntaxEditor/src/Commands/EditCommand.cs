using System;
using System.Xml;
using QuaneniaSoftware.WinUICore.Commands;

namespace QuaneniaSoftware.SyntaxEditor.Commands {

	/// <summary>Base class for implementing an edit command that can execute on different source language contexts.</summary>
	/// <remarks>Subclass this class to implement a new Command that can execute inside a document.</remarks>
	[Serializable()]
	public abstract class EditCommand : Command {

		/// <summary>Handles command execution.</summary>
		public abstract void Execute(EditCommandContext context);

		/// <summary>Returns whether the command can be executed.</summary>
		/// <returns>
		/// <b>True</b> if the command can be executed when it is executed; otherwise, <b>false</b>.
		/// </returns>
		public virtual bool CanExecute(EditCommandContext context) {
			// Commands can always run unless a subclass overrides this.
			return true;
		}
		
		/// <summary>Indicates whether the command can be recorded in a macro.</summary>
		/// <value><b>True</b> if the command can be recorded; otherwise, <b>false</b>.</value>
		public virtual bool CanRecordInMacro { 
			get {
				return true;
			}
		}

		/// <summary>
		/// Reads the command from an XmlReader.
		/// </summary>
		/// <param name="reader">An <see cref="XmlReader"/> instance to read data from.</param>
		public virtual void ReadFromXml(XmlReader reader) {}

		/// <summary>
		/// Writes the command to an XmlWriter.
		/// </summary>
		/// <param name="writer">An <see cref="XmlWriter"/> instance to write data to.</param>
		public virtual void WriteToXml(XmlWriter writer) {}
	}
}
