using System;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Provides data for selection events.
	/// </summary>
	public class SelectionEventArgs : EventArgs {
		
		/// <summary>
		/// Stays zero until SetData is called, because the constructor does not set the caret
		/// fields.
		/// </summary>
		private Int32 caretCharacterColumn;
		private DocumentPosition caretDocumentPosition;
		/// <summary>
		/// Filled only by SetData, together with the new caret position, so both reflect the same
		/// move.
		/// </summary>
		private DocumentPosition lastCaretDocumentPosition;
		/// <summary>
		/// Set at construction and writable afterwards, so one instance can carry a changed repaint
		/// range.
		/// </summary>
		private EditPositionRange repaintEditPositionRange;
		private Selection selection;

		/// <summary>
		/// Initializes a new instance of the <see cref="SelectionEventArgs"/> class.
		/// </summary>
		/// <param name="selection">The <see cref="QuaneniaSoftware.SyntaxEditor.Selection"/> associated with the event.</param>
		/// <param name="repaintEditPositionRange">The <see cref="QuaneniaSoftware.SyntaxEditor.EditPositionRange"/> that should be invalidated to repaint deselected/newly selected text.</param>
		internal SelectionEventArgs(Selection selection, EditPositionRange repaintEditPositionRange) {
			// The selection is fixed at construction and has no setter; only the caret data and
			// repaint range change later.
			this.selection = selection;
			this.repaintEditPositionRange = repaintEditPositionRange;
		}

		/// <summary>
		/// Gets or sets the <see cref="EditPositionRange"/> that should be invalidated to repaint deselected/newly selected text.
		/// </summary>
		/// <value>The <see cref="EditPositionRange"/> that should be invalidated to repaint deselected/newly selected text.</value>
		internal EditPositionRange RepaintEditPositionRange {
			get { return this.repaintEditPositionRange; }
			set { this.repaintEditPositionRange = value; }
		}

		/// <summary>
		/// Sets the event data.
		/// </summary>
		/// <param name="lastCaretDocumentPosition">The <see cref="DocumentPosition"/> of the caret before it was moved.</param>
		/// <param name="caretDocumentPosition">The new <see cref="DocumentPosition"/> of the caret.</param>
		/// <param name="caretCharacterColumn">The new logical column of the caret within its <see cref="DisplayLine"/>.</param>
		internal void SetData(DocumentPosition lastCaretDocumentPosition, DocumentPosition caretDocumentPosition, int caretCharacterColumn) {
			// The three fields are assigned together so a handler never sees the old and new caret
			// positions from different moves.
			this.lastCaretDocumentPosition = lastCaretDocumentPosition;
			this.caretDocumentPosition = caretDocumentPosition;
			// This is a logical column measured in display widths, so a leading tab counts for
			// more than one column.
			this.caretCharacterColumn = caretCharacterColumn;
		}

		/// <summary>
		/// Gets the logical column number of the caret within its <see cref="DisplayLine"/>.
		/// </summary>
		/// <remarks>The logical column is based on element display widths, so elements like tabs will contribute more than a single column to the value.</remarks>
		/// <value>The logical column number of the caret within its <see cref="DisplayLine"/>.</value>
		public int CaretCharacterColumn { 
			get { return this.caretCharacterColumn; }
		}

		/// <summary>
		/// Gets the <see cref="DocumentPosition"/> of the caret.
		/// </summary>
		/// <value>The <see cref="DocumentPosition"/> of the caret.</value>
		public DocumentPosition CaretDocumentPosition { 
			get { return this.caretDocumentPosition; }
		}

		/// <summary>
		/// Gets the logical column number of the caret within its display line that can be displayed to the user as a one-based number.
		/// </summary>
		/// <remarks>The logical column is based on element display widths, so elements like tabs will contribute more than a single column to the value.</remarks>
		/// <value>The logical column number of the caret within its display line that can be displayed to the user as a one-based number.</value>
		public int DisplayCaretCharacterColumn { 
			// Converts the zero-based logical column to one-based for display; for example,
			// internal column 0 is shown as 1.
			get { return (this.caretCharacterColumn + 1); }
		}

		/// <summary>
		/// Gets the <see cref="DocumentPosition"/> of the caret that can be displayed to the user as a one-based number.
		/// </summary>
		/// <value>The <see cref="DocumentPosition"/> of the caret that can be displayed to the user as a one-based number.</value>
		public DocumentPosition DisplayCaretDocumentPosition { 
			// Both parts are shifted by one and a new position is built, so the stored caret
			// position is unchanged. For example, line 4, character 0 becomes line 5, character 1.
			get { return new DocumentPosition(this.caretDocumentPosition.Line + 1, this.caretDocumentPosition.Character + 1); }
		}

		/// <summary>
		/// Gets the <see cref="DocumentPosition"/> of the caret for the last selection event initialization, which corresponds to the <see cref="CaretDocumentPosition"/> property prior to the movement.
		/// </summary>
		/// <value>The last <see cref="DocumentPosition"/> of the caret.</value>
		public DocumentPosition LastCaretDocumentPosition { 
			// This holds whatever was passed as the earlier position to the most recent SetData
			// call.
			get { return this.lastCaretDocumentPosition; }
		}

		/// <summary>
		/// Gets the <see cref="QuaneniaSoftware.SyntaxEditor.Selection"/> associated with the event.
		/// </summary>
		/// <value>The <see cref="QuaneniaSoftware.SyntaxEditor.Selection"/> associated with the event.</value>
		public Selection Selection { 
			get { return this.selection; }
		}
	}
}
