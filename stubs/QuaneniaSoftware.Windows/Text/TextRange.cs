// Stands in for the suite's QuaneniaSoftware.Text.TextRange and TextPosition (APS.Text.Wpf): an offset range of a
// snapshot and a zero-based line/character position.
using System;

namespace QuaneniaSoftware.Text
{
	/// <summary>The characters from StartOffset up to (not including) EndOffset.</summary>
	public readonly struct TextRange : IEquatable<TextRange>
	{
		public int StartOffset { get; }
		public int EndOffset { get; }

		public TextRange (int startOffset, int endOffset)
		{
			StartOffset = Math.Min (startOffset, endOffset);
			EndOffset = Math.Max (startOffset, endOffset);
		}

		public int Length => EndOffset - StartOffset;
		/// <summary>The higher offset (EndOffset: the range is kept in order).</summary>
		public int LastOffset => EndOffset;

		public bool Contains (int offset) => offset >= StartOffset && offset < EndOffset;

		public bool Equals (TextRange other) => StartOffset == other.StartOffset && EndOffset == other.EndOffset;
		public override bool Equals (object obj) => obj is TextRange r && Equals (r);
		public override int GetHashCode () => HashCode.Combine (StartOffset, EndOffset);
		public override string ToString () => $"{StartOffset}-{EndOffset}";
	}

	public readonly struct TextPosition
	{
		public int Line { get; }
		public int Character { get; }

		public TextPosition (int line, int character)
		{
			Line = line;
			Character = character;
		}

		public override string ToString () => $"({Line},{Character})";
	}
}
