using System;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// A position in an editor view: a display line index and a character (column) on it.
	/// </summary>
	public struct EditPosition : IComparable {

		private int line;
		private int character;

		public EditPosition(int line, int character) {
			this.line = line;
			this.character = character;
		}

		/// <summary>
		/// Gets the empty position (-1, -1).
		/// </summary>
		public static EditPosition Empty {
			get { return new EditPosition(-1, -1); }
		}

		public int Line {
			get { return this.line; }
			set { this.line = value; }
		}

		public int Character {
			get { return this.character; }
			set { this.character = value; }
		}

		public bool IsEmpty {
			get { return (this.line == -1) && (this.character == -1); }
		}

		public static EditPosition First(EditPosition position1, EditPosition position2) {
			return (position2 < position1 ? position2 : position1);
		}

		public static EditPosition Last(EditPosition position1, EditPosition position2) {
			return (position2 > position1 ? position2 : position1);
		}

		public int CompareTo(object obj) {
			EditPosition other = (EditPosition)obj;
			return (this.line != other.line ? this.line.CompareTo(other.line) : this.character.CompareTo(other.character));
		}

		public override bool Equals(object obj) {
			return (obj is EditPosition) && (this == (EditPosition)obj);
		}

		public override int GetHashCode() {
			return this.line ^ (this.character << 16);
		}

		public static bool operator ==(EditPosition left, EditPosition right) {
			return (left.line == right.line) && (left.character == right.character);
		}

		public static bool operator !=(EditPosition left, EditPosition right) {
			return !(left == right);
		}

		public static bool operator <(EditPosition left, EditPosition right) {
			return (left.line < right.line) || ((left.line == right.line) && (left.character < right.character));
		}

		public static bool operator >(EditPosition left, EditPosition right) {
			return right < left;
		}

		public static bool operator <=(EditPosition left, EditPosition right) {
			return !(right < left);
		}

		public static bool operator >=(EditPosition left, EditPosition right) {
			return !(left < right);
		}

		public override string ToString() {
			return "EditPosition{Line=" + this.line + ",Character=" + this.character + "}";
		}

	}

	/// <summary>
	/// A range of edit positions from <see cref="StartPosition"/> to <see cref="EndPosition"/>; the end may come before the start.
	/// </summary>
	public struct EditPositionRange {

		private EditPosition startPosition;
		private EditPosition endPosition;

		public EditPositionRange(EditPosition position) : this(position, position) {}

		public EditPositionRange(EditPosition startPosition, EditPosition endPosition) {
			this.startPosition = startPosition;
			this.endPosition = endPosition;
		}

		public EditPositionRange(int startLine, int startCharacter, int endLine, int endCharacter) : this(new EditPosition(startLine, startCharacter), new EditPosition(endLine, endCharacter)) {}

		public static EditPositionRange Empty {
			get { return new EditPositionRange(EditPosition.Empty, EditPosition.Empty); }
		}

		public EditPosition StartPosition {
			get { return this.startPosition; }
			set { this.startPosition = value; }
		}

		public EditPosition EndPosition {
			get { return this.endPosition; }
			set { this.endPosition = value; }
		}

		public EditPosition FirstPosition {
			get { return EditPosition.First(this.startPosition, this.endPosition); }
		}

		public EditPosition LastPosition {
			get { return EditPosition.Last(this.startPosition, this.endPosition); }
		}

		public bool IsEmpty {
			get { return this.startPosition.IsEmpty && this.endPosition.IsEmpty; }
		}

		public bool IsZeroLength {
			get { return this.startPosition == this.endPosition; }
		}

		/// <summary>
		/// Gets the number of lines the range covers.
		/// </summary>
		public int Lines {
			get { return Math.Abs(this.endPosition.Line - this.startPosition.Line) + 1; }
		}

		public EditPositionRange NormalizedEditPositionRange {
			get { return new EditPositionRange(this.FirstPosition, this.LastPosition); }
		}

		/// <summary>
		/// Returns whether the position is in the range, its last position excluded.
		/// </summary>
		public bool Contains(EditPosition position) {
			return (position >= this.FirstPosition) && (position < this.LastPosition);
		}

		public static EditPositionRange Union(EditPositionRange range1, EditPositionRange range2) {
			if (range1.IsEmpty)
				return range2;
			if (range2.IsEmpty)
				return range1;
			return new EditPositionRange(EditPosition.First(range1.FirstPosition, range2.FirstPosition), EditPosition.Last(range1.LastPosition, range2.LastPosition));
		}

		public override bool Equals(object obj) {
			return (obj is EditPositionRange) && (this == (EditPositionRange)obj);
		}

		public override int GetHashCode() {
			return this.startPosition.GetHashCode() ^ (this.endPosition.GetHashCode() << 7);
		}

		public static bool operator ==(EditPositionRange left, EditPositionRange right) {
			return (left.startPosition == right.startPosition) && (left.endPosition == right.endPosition);
		}

		public static bool operator !=(EditPositionRange left, EditPositionRange right) {
			return !(left == right);
		}

		public override string ToString() {
			return "EditPositionRange{" + this.startPosition + "-" + this.endPosition + "}";
		}

	}

	/// <summary>
	/// A position in a document: a document line index and a character offset on it.
	/// </summary>
	public struct DocumentPosition : IComparable {

		private int line;
		private int character;

		public DocumentPosition(int line, int character) {
			this.line = line;
			this.character = character;
		}

		public static DocumentPosition Empty {
			get { return new DocumentPosition(-1, -1); }
		}

		public static DocumentPosition Zero {
			get { return new DocumentPosition(0, 0); }
		}

		public int Line {
			get { return this.line; }
			set { this.line = value; }
		}

		public int Character {
			get { return this.character; }
			set { this.character = value; }
		}

		public bool IsEmpty {
			get { return (this.line == -1) && (this.character == -1); }
		}

		public int CompareTo(object obj) {
			DocumentPosition other = (DocumentPosition)obj;
			return (this.line != other.line ? this.line.CompareTo(other.line) : this.character.CompareTo(other.character));
		}

		public override bool Equals(object obj) {
			return (obj is DocumentPosition) && (this == (DocumentPosition)obj);
		}

		public override int GetHashCode() {
			return this.line ^ (this.character << 16);
		}

		public static bool operator ==(DocumentPosition left, DocumentPosition right) {
			return (left.line == right.line) && (left.character == right.character);
		}

		public static bool operator !=(DocumentPosition left, DocumentPosition right) {
			return !(left == right);
		}

		public static bool operator <(DocumentPosition left, DocumentPosition right) {
			return left.CompareTo(right) < 0;
		}

		public static bool operator >(DocumentPosition left, DocumentPosition right) {
			return left.CompareTo(right) > 0;
		}

		public override string ToString() {
			return "DocumentPosition{Line=" + this.line + ",Character=" + this.character + "}";
		}

	}

	/// <summary>
	/// A range of document positions.
	/// </summary>
	public struct DocumentPositionRange {

		private DocumentPosition startPosition;
		private DocumentPosition endPosition;

		public DocumentPositionRange(DocumentPosition startPosition, DocumentPosition endPosition) {
			this.startPosition = startPosition;
			this.endPosition = endPosition;
		}

		public DocumentPosition StartPosition {
			get { return this.startPosition; }
		}

		public DocumentPosition EndPosition {
			get { return this.endPosition; }
		}

		/// <summary>
		/// Returns whether the position is in the range, its last position excluded.
		/// </summary>
		public bool Contains(DocumentPosition position) {
			DocumentPosition first = (this.endPosition < this.startPosition ? this.endPosition : this.startPosition);
			DocumentPosition last = (this.endPosition < this.startPosition ? this.startPosition : this.endPosition);
			return (position.CompareTo(first) >= 0) && (position < last);
		}

	}

}
