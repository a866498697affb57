using System;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Provides data for button link events.
	/// </summary>
	public class EditorViewButtonLinkEventArgs : EventArgs {
		
		// Fields
		private EditorViewButtonCommand command;
		private EditorViewButtonLink link;

		/// <summary>
		/// Initializes a new instance of the <see cref="EditorViewButtonLinkEventArgs"/> class.
		/// </summary>
		/// <param name="link">A <see cref="EditorViewButtonLink"/> that raised the event.</param>
		public EditorViewButtonLinkEventArgs(EditorViewButtonLink link) {
			// Sets only Link, leaving Command null. The internal constructor does the reverse, so
			// a reader must know which constructor produced the args.
			this.link = link;
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="EditorViewButtonLinkEventArgs"/> class.
		/// </summary>
		/// <param name="command">A <see cref="EditorViewButtonCommand"/> that raised the event.</param>
		internal EditorViewButtonLinkEventArgs(EditorViewButtonCommand command) {
			// Used for command invalidation, where no single link applies. Link is null in this
			// case.
			this.command = command;
		}

		/// <summary>
		/// Gets a <see cref="EditorViewButtonCommand"/> that raised the event.
		/// </summary>
		/// <remarks>This is an internal property and should not be used by public consumers.</remarks>
		internal EditorViewButtonCommand Command {
			get {
				return this.command;
			}
		}

		/// <summary>
		/// Gets a <see cref="EditorViewButtonLink"/> that raised the event.
		/// </summary>
		public EditorViewButtonLink Link {
			get {
				return this.link;
			}
		}
	}
}
