using System;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a single undoable document modification.
	/// </summary>
	public class DocumentModification {
	
		/// <summary>
		/// Typing names are cut to this many characters followed by "...".
		/// </summary>
		internal const int TypingPreviewTextMaxLength = 20;

		private string				deletedText;
		private DocumentModificationFlags flags;
		private string				insertedText;
		/// <summary>
		/// TextRange.Deleted marks a range that has not been set.
		/// </summary>
		private TextRange			lexicalParseTextRange = TextRange.Deleted;
		private int					linesDeleted;
		private int					linesInserted;
		private TextRange			outliningParseTextRange = TextRange.Deleted;
		private object				source;
		private int					startLineIndex;
		private int					startOffset;
		private bool				startOffsetIsAtLineTerminator;
		private TextRange			selectionRange = TextRange.Deleted;
		private DocumentModificationType type;
		
		/// <summary>
		/// Initializes a new instance of the <see cref="DocumentModification"/> class.
		/// </summary>
		/// <param name="document">The <see cref="Document"/> that modification is being done on.</param>
		/// <param name="type">The type of modification being done.</param>
		/// <param name="startOffset">The start offset of the modification.</param>
		/// <param name="deletedText">The text that is being deleted.</param>
		/// <param name="insertedText">The text that is being inserted.</param>
		/// <param name="flags">A combination of <see cref="DocumentModificationFlags"/> flags.</param>
		internal DocumentModification(Document document, DocumentModificationType type, int startOffset, string deletedText, string insertedText, DocumentModificationFlags flags) {
			
			// Make sure inserted text is not null
			if (insertedText == null)
				insertedText = string.Empty;
			
			// Make sure '\r' is never present
			if (((!document.AutoTrimTrailingWhitespaceOnPaste) || (type != DocumentModificationType.Paste)) &&
				((!document.AutoTrimTrailingWhitespaceOnTextReplacement) || ((flags & DocumentModificationFlags.ProgrammaticTextReplacement) != DocumentModificationFlags.ProgrammaticTextReplacement)) || 
				(!StringUtils.TrimTrailingWhitespace(ref insertedText)))

				if (insertedText.IndexOf('\r') != -1)
					insertedText = insertedText.Replace("\r\n", "\n").Replace('\r', '\n');
			
			// Make sure there is no data past the end of the first line if single lined
			if (!document.Multiline) {
				int endOfLine = insertedText.IndexOf('\n');
				if (endOfLine == 0)
					insertedText = string.Empty;
				else if (endOfLine != -1)
					insertedText = insertedText.Substring(0, endOfLine);
			}
			
			// Store the initialized properties
			this.type = type;
			this.startOffset = startOffset;
			this.deletedText = deletedText;
			this.insertedText = insertedText;
			this.flags = flags;
			// True when the modification starts on a '\n' or at the very end of the document.
			this.startOffsetIsAtLineTerminator = ((document[startOffset] == '\n') || (startOffset == document.Length));
			
			// Calculate the number of lines deleted and inserted
			int length = deletedText.Length;
			// Counts '\n' only, which the constructor has already normalised from '\r\n' and '\r'
			// in the inserted text; the deleted text is counted as given.
			int index = deletedText.IndexOf('\n');
			while (index != -1) {
				linesDeleted++;
				index = deletedText.IndexOf('\n', index + 1);
			}
			index = insertedText.IndexOf('\n');
			while (index != -1) {
				linesInserted++;
				index = insertedText.IndexOf('\n', index + 1);
			}
			
			// Calculate the start line index
			startLineIndex = document.Lines.IndexOf(startOffset);
			
			// Set default flags based on type specified
			if (length > 0)
				this.flags |= DocumentModificationFlags.Delete;
			
			if (insertedText.Length > 0)
				this.flags |= DocumentModificationFlags.Insert;

			// Marks a whole-document replacement: starting at 0 and either inserting into an empty
			// document or deleting exactly all of its text.
			if ((startOffset == 0) && ((document.Length == 0) || ((length > 0) && (length == document.Length))))
				this.flags |= DocumentModificationFlags.TextReplacement;
		}
		
		/// <summary>
		/// Returns the name of the specified modification type.
		/// </summary>
		/// <param name="type">A <see cref="DocumentModificationType"/> value.</param>
		/// <returns>The name of the specified modification type.</returns>
		internal static string GetName(DocumentModificationType type) {
			return Products.SyntaxEditor.SR.GetString("DocumentModificationType_" + type.ToString());
		}
		
		internal bool Merge(DocumentModification modification) {
			// Only consecutive pure insertions while typing merge, and only when the new text
			// starts where this one's inserted text ends.
			if (((this.type == DocumentModificationType.Typing) && (modification.Type == DocumentModificationType.Typing)) &&
				(modification.DeletedText.Length == 0) && 
				(this.InsertionEndOffset == modification.StartOffset)) {
				// Line counts are not updated here, so a merged modification keeps linesInserted
				// from its first part.
				insertedText += modification.InsertedText;
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Gets or sets the selection range at the time the modification occured.
		/// </summary>
		/// <value>The selection range at the time the modification occured.</value>
		internal TextRange SelectionRange {
			get {
				return selectionRange;
			}
			set {
				selectionRange = value;
			}
		}
		
		/// <summary>
		/// Sets the text range that needs to be lexically parsed as a result of the modification.
		/// </summary>
		/// <param name="value">The text range to set.</param>
		internal void SetLexicalParseTextRange(TextRange value) {
			lexicalParseTextRange = value;
		}
		
		/// <summary>
		/// Sets the text range that needs to be outlining parsed as a result of the modification.
		/// </summary>
		/// <param name="value">The text range to set.</param>
		internal void SetOutliningParseTextRange(TextRange value) {
			outliningParseTextRange = value;
		}

		/// <summary>
		/// Gets or sets the object source of the modification.
		/// </summary>
		/// <value>The object source of the modification.</value>
		internal object Source {
			get {
				return source;
			}
			set {
				source = value;
			}
		}
	
		/// <summary>
		/// Gets the text that was deleted as a result of the modification.
		/// </summary>
		/// <value>The text that was deleted as a result of the modification.</value>
		public string DeletedText {
			get {
				return deletedText;
			}
		}

		/// <summary>
		/// Gets the end offset of the deleted text as a result of the modification.
		/// </summary>
		/// <value>The end offset of the deleted text as a result of the modification.</value>
		public int DeletionEndOffset {
			get {
				return startOffset + deletedText.Length;
			}
		}
		
		/// <summary>
		/// Gets the end line index of the deleted text as a result of the modification.
		/// </summary>
		/// <value>The end line index of the deleted text as a result of the modification.</value>
		public int DeletionEndLineIndex {
			get {
				// For example a deletion starting on line 3 that removes two '\n' ends on line 5.
				return startLineIndex + linesDeleted;
			}
		}

		/// <summary>
		/// Determines if the modification has the specified flag.
		/// </summary>
		/// <param name="flag">The flag to check for.</param>
		/// <returns>Whether the modification has the specified flag.</returns>
		public bool HasFlag(DocumentModificationFlags flag) {
			return (this.flags & flag) == flag;
		}
		
		/// <summary>
		/// Gets the text that was inserted as a result of the modification.
		/// </summary>
		/// <value>The text that was inserted as a result of the modification.</value>
		public string InsertedText {
			get {
				return insertedText;
			}
		}
		
		/// <summary>
		/// Gets the end offset of the inserted text as a result of the modification.
		/// </summary>
		/// <value>The end offset of the inserted text as a result of the modification.</value>
		public int InsertionEndOffset {
			get {
				return startOffset + insertedText.Length;
			}
		}

		/// <summary>
		/// Gets the end line index of the inserted text as a result of the modification.
		/// </summary>
		/// <value>The end line index of the inserted text as a result of the modification.</value>
		public int InsertionEndLineIndex {
			get {
				return startLineIndex + linesInserted;
			}
		}
		
		/// <summary>
		/// Gets the length delta of the text inserted as a result of the modification and the text deleted as a result.
		/// </summary>
		/// <value>The length delta of the text inserted as a result of the modification and the text deleted as a result.</value>
		public int LengthDelta {
			get {
				// Positive when text grew; for example replacing 3 characters with 5 gives 2.
				return insertedText.Length - deletedText.Length;
			}
		}
		
		/// <summary>
		/// Gets the text range that needs to be lexically parsed as a result of the modification.
		/// </summary>
		/// <value>The text range that needs to be lexically parsed as a result of the modification.</value>
		public TextRange LexicalParseTextRange {
			get {
				return lexicalParseTextRange;
			}
		}
		
		/// <summary>
		/// Gets the number of lines of text that were deleted as a result of the modification.
		/// </summary>
		/// <value>The number of lines of text that were deleted as a result of the modification.</value>
		public int LinesDeleted {
			get {
				return linesDeleted;
			}
		}
	
		/// <summary>
		/// Gets the number of lines delta of the text inserted as a result of the modification and the text deleted as a result.
		/// </summary>
		/// <value>The number of lines delta of the text inserted as a result of the modification and the text deleted as a result.</value>
		public int LinesDelta {
			get {
				return linesInserted - linesDeleted;
			}
		}
			
		/// <summary>
		/// Gets the number of lines of text that were inserted as a result of the modification.
		/// </summary>
		/// <value>The number of lines of text that were inserted as a result of the modification.</value>
		public int LinesInserted {
			get {
				return linesInserted;
			}
		}
		
		/// <summary>
		/// Gets the name of the modification.
		/// </summary>
		/// <value>The name of the modification.</value>
		public string Name {
			get {
				if (this.type == DocumentModificationType.Typing) {
					string previewText = insertedText;
					// For example 25 typed characters show as the first 20 followed by "...".
					if (previewText.Length > TypingPreviewTextMaxLength)
						previewText = previewText.Substring(0, TypingPreviewTextMaxLength) + "...";
					return GetName(type) + " \"" + previewText + "\"";
				}
				else
					return GetName(type);
			}
		}
		
		/// <summary>
		/// Gets the text range that needs to be outlining parsed as a result of the modification.
		/// </summary>
		/// <value>The text range that needs to be outlining parsed as a result of the modification.</value>
		public TextRange OutliningParseTextRange {
			get {
				return outliningParseTextRange;
			}
		}
		
		/// <summary>
		/// Gets the start offset of the modification.
		/// </summary>
		/// <value>The start offset of the modification.</value>
		public int StartOffset {
			get {
				return startOffset;
			}
		}
		
		/// <summary>
		/// Determines whether the start offset of the modification is at the end of a line.
		/// </summary>
		/// <value>Whether the start offset of the modification is at the end of a line.</value>
		public bool StartOffsetIsAtLineTerminator {
			get {
				return startOffsetIsAtLineTerminator;
			}
		}
		
		/// <summary>
		/// Gets the start line index of the modification.
		/// </summary>
		/// <value>The start line index of the modification.</value>
		public int StartLineIndex {
			get {
				return startLineIndex;
			}
		}

		/// <summary>
		/// Gets the type of modification done.
		/// </summary>
		/// <value>The type of modification done.</value>
		public DocumentModificationType Type {
			get {
				return type;
			}
		}
	}
}
