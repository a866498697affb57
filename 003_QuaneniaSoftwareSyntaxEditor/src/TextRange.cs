using System;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// A range of offsets in a document, from <see cref="StartOffset"/> to <see cref="EndOffset"/>; the end may come before the start.
	/// </summary>
	public struct TextRange : IComparable, ITextRange {

		private int startOffset;
		private int endOffset;

		public TextRange(int offset) : this(offset, offset) {}

		public TextRange(int startOffset, int endOffset) {
			this.startOffset = startOffset;
			this.endOffset = endOffset;
		}

		/// <summary>
		/// Gets a range that marks a deleted range (-1, -1).
		/// </summary>
		public static TextRange Deleted {
			get { return new TextRange(-1, -1); }
		}

		public int StartOffset {
			get { return this.startOffset; }
			set { this.startOffset = value; }
		}

		public int EndOffset {
			get { return this.endOffset; }
			set { this.endOffset = value; }
		}

		public int FirstOffset {
			get { return Math.Min(this.startOffset, this.endOffset); }
		}

		public int LastOffset {
			get { return Math.Max(this.startOffset, this.endOffset); }
		}

		/// <summary>
		/// Gets the signed length (end minus start).
		/// </summary>
		public int Length {
			get { return this.endOffset - this.startOffset; }
		}

		public int AbsoluteLength {
			get { return Math.Abs(this.endOffset - this.startOffset); }
		}

		public bool IsDeleted {
			get { return (this.startOffset == -1) && (this.endOffset == -1); }
		}

		public bool IsNormalized {
			get { return this.startOffset <= this.endOffset; }
		}

		public bool IsZeroLength {
			get { return this.startOffset == this.endOffset; }
		}

		public TextRange NormalizedTextRange {
			get { return new TextRange(this.FirstOffset, this.LastOffset); }
		}

		public void Normalize() {
			int first = this.FirstOffset;
			this.endOffset = this.LastOffset;
			this.startOffset = first;
		}

		TextRange ITextRange.TextRange {
			get { return this; }
			set { this = value; }
		}

		public TextRange Clone() {
			return new TextRange(this.startOffset, this.endOffset);
		}

		/// <summary>
		/// Returns whether the offset is in the range; the last offset counts only for a zero-length range.
		/// </summary>
		public bool Contains(int offset) {
			return ((offset >= this.FirstOffset) && (offset < this.LastOffset)) || ((offset == this.FirstOffset) && this.IsZeroLength);
		}

		/// <summary>
		/// Returns whether the other range lies wholly in this one.
		/// </summary>
		public bool Contains(TextRange textRange) {
			return (textRange.FirstOffset >= this.FirstOffset) && (textRange.LastOffset <= this.LastOffset);
		}

		/// <summary>
		/// Returns whether the offset is in the range, its last offset included.
		/// </summary>
		public bool IntersectsWith(int offset) {
			return (offset >= this.FirstOffset) && (offset <= this.LastOffset);
		}

		/// <summary>
		/// Returns whether the ranges touch or overlap.
		/// </summary>
		public bool IntersectsWith(TextRange textRange) {
			return (textRange.FirstOffset <= this.LastOffset) && (textRange.LastOffset >= this.FirstOffset);
		}

		/// <summary>
		/// Returns whether the ranges share at least one character (or a zero-length range lies inside the other).
		/// </summary>
		public bool OverlapsWith(TextRange textRange) {
			if (this.IsZeroLength || textRange.IsZeroLength)
				return (textRange.FirstOffset >= this.FirstOffset) && (textRange.FirstOffset < Math.Max(this.LastOffset, this.FirstOffset + 1)) ||
					(this.FirstOffset >= textRange.FirstOffset) && (this.FirstOffset < Math.Max(textRange.LastOffset, textRange.FirstOffset + 1));
			return (textRange.FirstOffset < this.LastOffset) && (textRange.LastOffset > this.FirstOffset);
		}

		/// <summary>
		/// Returns the smallest normalized range that holds both ranges; a deleted range is ignored.
		/// </summary>
		public static TextRange Union(TextRange range1, TextRange range2) {
			if (range1.IsDeleted)
				return range2;
			if (range2.IsDeleted)
				return range1;
			return new TextRange(Math.Min(range1.FirstOffset, range2.FirstOffset), Math.Max(range1.LastOffset, range2.LastOffset));
		}

		/// <summary>
		/// Throws when the range is not inside the document.
		/// </summary>
		public void Validate(Document document) {
			if ((this.FirstOffset < 0) || (this.LastOffset > document.Length))
				throw new ArgumentOutOfRangeException("textRange", "The text range " + this + " is outside the document (length " + document.Length + ").");
		}

		/// <summary>
		/// Clamps the range to the document.
		/// </summary>
		public void AdjustForDocument(Document document) {
			this.startOffset = Math.Max(0, Math.Min(document.Length, this.startOffset));
			this.endOffset = Math.Max(0, Math.Min(document.Length, this.endOffset));
		}

		/// <summary>
		/// Moves the range to follow a modification of the document.
		/// </summary>
		/// <param name="modification">The modification.</param>
		/// <param name="deleteIfContainsDeletion">Whether the range is marked deleted when the deleted text reaches into it.</param>
		/// <param name="deleteIfInsertionOutside">Whether the range is marked deleted when text is inserted outside of it.</param>
		/// <param name="expandOnInsertionAtEnd">Whether an insertion at the end offset is taken into the range.</param>
		/// <returns>Whether the range changed.</returns>
		public bool AdjustForModification(DocumentModification modification, bool deleteIfContainsDeletion, bool deleteIfInsertionOutside, bool expandOnInsertionAtEnd) {
			if (this.IsDeleted)
				return false;
			TextRange old = this;
			int first = this.FirstOffset;
			int last = this.LastOffset;
			int start = modification.StartOffset;
			int deletionLength = modification.DeletedText.Length;
			int insertionLength = modification.InsertedText.Length;

			if (deletionLength > 0) {
				int deletionEnd = start + deletionLength;
				if (deleteIfContainsDeletion && (deletionEnd > first) && (start < last || (first == last && start <= first && deletionEnd > first))) {
					this = Deleted;
					return true;
				}
				first = AdjustOffsetForDeletion(first, start, deletionEnd);
				last = AdjustOffsetForDeletion(last, start, deletionEnd);
				if ((first == last) && (old.FirstOffset != old.LastOffset) && (start <= old.FirstOffset) && (deletionEnd >= old.LastOffset) && deleteIfContainsDeletion) {
					this = Deleted;
					return true;
				}
			}

			if (insertionLength > 0) {
				if (deleteIfInsertionOutside && ((start < first) || (start > last))) {
					this = Deleted;
					return true;
				}
				if (start < first)
					first += insertionLength;
				if ((start < last) || ((start == last) && expandOnInsertionAtEnd))
					last += insertionLength;
				else if ((start == last) && (first == last) && (start < first + 1) && (!expandOnInsertionAtEnd)) {
					// A zero-length range before the insertion stays where it is
				}
			}

			if (old.IsNormalized) {
				this.startOffset = first;
				this.endOffset = last;
			}
			else {
				this.startOffset = last;
				this.endOffset = first;
			}
			return this != old;
		}

		private static int AdjustOffsetForDeletion(int offset, int deletionStart, int deletionEnd) {
			if (offset <= deletionStart)
				return offset;
			if (offset >= deletionEnd)
				return offset - (deletionEnd - deletionStart);
			return deletionStart;
		}

		public int CompareTo(object obj) {
			TextRange other = (TextRange)obj;
			int result = this.FirstOffset.CompareTo(other.FirstOffset);
			return (result != 0 ? result : this.LastOffset.CompareTo(other.LastOffset));
		}

		public override bool Equals(object obj) {
			return (obj is TextRange) && (this == (TextRange)obj);
		}

		public override int GetHashCode() {
			return this.startOffset ^ (this.endOffset << 13);
		}

		public static bool operator ==(TextRange left, TextRange right) {
			return (left.startOffset == right.startOffset) && (left.endOffset == right.endOffset);
		}

		public static bool operator !=(TextRange left, TextRange right) {
			return !(left == right);
		}

		public override string ToString() {
			return "TextRange{" + this.startOffset + "-" + this.endOffset + "}";
		}

	}

}
