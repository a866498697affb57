namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Contains data related to an event dealing with a document modification.
	/// </summary>
	public class DocumentModificationEventArgs : System.EventArgs {
		
		private bool cancel;
		private TextRange dirtyTextRange;
		private Document document;
		private bool isProgrammaticTextReplacement;
		private DocumentModification modification;
		
		/// <summary>
		/// Initializes a new instance of the <see cref="DocumentModificationEventArgs"/> class.
		/// </summary>
		/// <param name="document">The <see cref="Document"/> being modified.</param>
		/// <param name="modification">A <see cref="DocumentModification"/> instance.</param>
		public DocumentModificationEventArgs(Document document, DocumentModification modification) {
			this.document = document;
			this.modification = modification;

			// A null modification leaves the dirty range at its default and the programmatic flag
			// false.
			if (modification != null) {
				// Covers whichever is longer of the deleted and the inserted text; for example
				// deleting 10 characters and inserting 4 at offset 5 gives the range 5 to 15.
				this.dirtyTextRange = new TextRange(modification.StartOffset, System.Math.Max(modification.DeletionEndOffset, modification.InsertionEndOffset));
				// Copied once here; later changes through the setter do not update the
				// modification's flags.
				this.isProgrammaticTextReplacement = modification.HasFlag(DocumentModificationFlags.ProgrammaticTextReplacement);
			}
		}

		/// <summary>
		/// Determines whether creation of the modification should be cancelled.
		/// </summary>
		/// <value>Whether creation of the modification should be cancelled.</value>
		/// <remarks>
		/// <para>
		/// When used inside the handler for <see cref="Document.ModificationCreating"/>, setting this to <c>true</c> will cancel the creation of the modification.
		/// </para>
		/// <para>
		/// When used inside the handler for <see cref="Document.ModificationCreated"/>, this has no affect.
		/// </para>
		/// </remarks>
		public bool Cancel {
			get { 
				return this.cancel;
			}
			set { 
				this.cancel = value;
			}
		}
		
		/// <summary>
		/// Gets or sets the text range of the <see cref="Document"/> that was modified.
		/// </summary>
		/// <value>The text range of the <see cref="Document"/> that was modified.</value>
		/// <remarks>Because of possible manipulation, the dirty range may not exactly match the result of the <see cref="DocumentModification"/>.  This also allows you to accurately specify the dirty range if one wasn't created (for example, when you're simply changing the length of a line).</remarks>
		public TextRange DirtyTextRange {
			get { 
				return this.dirtyTextRange;
			}
			set { 
				this.dirtyTextRange = value;
			}
		}
		
		/// <summary>
		/// Gets a reference to the <see cref="Document"/> that was modified.
		/// </summary>
		/// <value>A reference to the <see cref="Document"/> that was modified.</value>
		public Document Document {
			get {
				return this.document;
			}
		}

		/// <summary>
		/// Gets whether the text replacement is programmatic.
		/// </summary>
		/// <value>Whether the text replacement is programmatic.</value>
		public bool IsProgrammaticTextReplacement {
			get {
				return this.isProgrammaticTextReplacement;
			}
			set {
				this.isProgrammaticTextReplacement = value;
			}
		}	

		/// <summary>
		/// Gets a reference to the <see cref="DocumentModification"/> that was involved.
		/// </summary>
		/// <value>A reference to the <see cref="DocumentModification"/> that was involved.</value>
		public DocumentModification Modification {
			get {
				return this.modification;
			}
		}
	}
}
