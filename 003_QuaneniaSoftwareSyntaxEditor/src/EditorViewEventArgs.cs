using System;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Provides data for events related to <see cref="EditorView"/> elements.
	/// </summary>
	public class EditorViewEventArgs : EventArgs {

		// Fields
		private EditorView view;

		/// <summary>
		/// Initializes a new instance of the <see cref="EditorViewEventArgs"/> class.
		/// </summary>
		public EditorViewEventArgs(EditorView view) {
			// Fixed at construction with no setter. A null view is not rejected.
			this.view = view;
		}

		/// <summary>
		/// Gets the <see cref="EditorView"/> that raised the event.
		/// </summary>
		public EditorView View {
			get {
				return this.view;
			}
		}
	}
}
