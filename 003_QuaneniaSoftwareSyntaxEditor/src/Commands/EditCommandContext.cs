namespace QuaneniaSoftware.SyntaxEditor.Commands {
	/// <summary>
	/// Represents an edit command execution context.
	/// </summary>
	public class EditCommandContext {
		private Selection	selection;					// A Selection representing the current selection
		private bool		isFromKeyTyping;			// Whether the command was fired from a key-stroke

		/// <summary>
		/// Initializes a new instance of the <see cref="EditCommandContext"/> class.
		/// </summary>
		/// <param name="selection">The <see cref="Selection"/> to use in the context.</param>
		/// <param name="isFromKeyTyping">Whether the command was executed in response to a key stroke.</param>
		public EditCommandContext(Selection selection, bool isFromKeyTyping) {
			this.selection			= selection;
			this.isFromKeyTyping	= isFromKeyTyping;
		}

		/// <summary>
		/// Gets a reference to the document associated with the context.
		/// </summary>
		/// <value>The <see cref="Document"/> associated with the context.</value>
		public Document Document {
			get {
				// Document, SyntaxEditor and View are all reached through the selection, so a
				// context built with a null selection throws on first use.
				return this.selection.View.SyntaxEditor.Document;
			}
		}

		/// <summary>
		/// Gets whether commands are executed via a key typing event.
		/// </summary>
		/// <value><c>true</c> if commands are executed via a key typing event; otherwise, <c>false</c>.</value>
		public bool IsFromKeyTyping {
			get {
				return this.isFromKeyTyping;
			}
		}

		/// <summary>
		/// Gets a reference to a <see cref="Selection"/> within the view.
		/// </summary>
		/// <value>A reference to a <see cref="Selection"/> within the view.</value>
		public Selection Selection {
			get {
				return this.selection;
			}
		}

		/// <summary>
		/// Gets a reference to the <see cref="SyntaxEditor"/> associated with the context.
		/// </summary>
		/// <value>The <see cref="SyntaxEditor"/> associated with the context.</value>
		public SyntaxEditor SyntaxEditor {
			get {
				return this.selection.View.SyntaxEditor;
			}
		}

		/// <summary>
		/// Gets a reference to the <see cref="EditorView"/> associated with the context.
		/// </summary>
		/// <value>A reference to the <see cref="EditorView"/> associated with the context.</value>
		public EditorView View {
			get {
				return this.selection.View;
			}
		}
	}
}
