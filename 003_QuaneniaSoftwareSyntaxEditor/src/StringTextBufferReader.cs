using System;
using System.Text;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Reads a string; <see cref="OffsetDelta"/> tells how far the string's offsets are from the document's
	/// (for example the length of a header text put in front of it).
	/// </summary>
	public class StringTextBufferReader : StringBuilderTextBufferReader, ITextBufferReader {

		private int offsetDelta;

		public StringTextBufferReader(string text, int lineIndex, int offset) : this(text, lineIndex, offset, 0) {}

		public StringTextBufferReader(string text, int lineIndex, int offset, int offsetDelta) : base(new StringBuilder(text), lineIndex, offset) {
			this.offsetDelta = offsetDelta;
		}

		public new int OffsetDelta {
			get { return this.offsetDelta; }
		}

	}

}
