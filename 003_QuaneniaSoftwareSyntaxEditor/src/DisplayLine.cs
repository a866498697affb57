using System;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// A line as shown in an editor view: a document line, or part of one when word wrap is on.
	/// </summary>
	public sealed class DisplayLine {

		private DisplayLineCollection displayLines;
		private int index;
		private int startOffset;

		internal DisplayLine(DisplayLineCollection displayLines, int index, int startOffset) {
			this.displayLines = displayLines;
			this.index = index;
			this.startOffset = startOffset;
		}

		/// <summary>
		/// Gets the index of the display line in its collection.
		/// </summary>
		public int Index {
			get { return this.index; }
		}

		public int StartOffset {
			get { return this.startOffset; }
		}

		public int Length {
			get { return (this.displayLines.IsVirtualLine(this.index) ? 0 : this.displayLines.GetLineLength(this.index)); }
		}

		/// <summary>
		/// Gets the offset after the last character of the line (before its line break).
		/// </summary>
		public int EndOffset {
			get { return this.startOffset + this.Length; }
		}

		public TextRange TextRange {
			get { return new TextRange(this.startOffset, this.EndOffset); }
		}

		public string Text {
			get { return this.displayLines.SyntaxEditor.Document.GetSubstring(this.startOffset, this.Length); }
		}

		/// <summary>
		/// Gets the index of the document line that holds the display line; -1 for a virtual line past the document end.
		/// </summary>
		public int DocumentLineIndex {
			get { return this.displayLines.GetDocumentLineIndex(this.index); }
		}

		/// <summary>
		/// Gets whether the display line starts its document line.
		/// </summary>
		public bool IsFirstForDocumentLine {
			get {
				int documentLineIndex = this.DocumentLineIndex;
				return (documentLineIndex == -1) || (this.displayLines.SyntaxEditor.Document.Lines[documentLineIndex].StartOffset == this.startOffset);
			}
		}

		/// <summary>
		/// Gets whether the display line ends with a line break of the document (not a wrap).
		/// </summary>
		public bool HasHardLineBreak {
			get {
				Document document = this.displayLines.SyntaxEditor.Document;
				int endOffset = this.EndOffset;
				return (endOffset < document.Length) && (document[endOffset] == '\n');
			}
		}

		public bool HasContentDividerBefore {
			get { return this.displayLines.GetBooleanLineData(this.index, 1); }
		}

		public bool HasContentDividerAfter {
			get { return this.displayLines.GetBooleanLineData(this.index, 2); }
		}

		public DisplayLineOutliningState OutliningState {
			get { return this.displayLines.GetOutliningState(this.index); }
		}

		/// <summary>
		/// Gets whether the text of the line was changed since it was loaded, and whether those changes were saved.
		/// </summary>
		public UndoableModificationChangeType LineModificationChangeType {
			get {
				if (this.displayLines.IsVirtualLine(this.index))
					return UndoableModificationChangeType.None;
				Document document = this.displayLines.SyntaxEditor.Document;
				int endOffset = Math.Min(document.Length, this.EndOffset + (this.HasHardLineBreak ? 1 : 0));
				return document.UndoRedo.GetChangeTypeForTextRange(new TextRange(this.startOffset, endOffset));
			}
		}

		/// <summary>
		/// Returns whether the offset is on the display line, its end included.
		/// </summary>
		public bool Contains(int offset) {
			return (offset >= this.startOffset) && (offset <= this.EndOffset);
		}

		public override string ToString() {
			return "DisplayLine{Index=" + this.index + ",StartOffset=" + this.startOffset + "}";
		}

	}

}
