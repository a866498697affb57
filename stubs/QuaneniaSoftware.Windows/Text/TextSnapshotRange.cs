// Stands in for the suite's QuaneniaSoftware.Text.TextSnapshotRange and TextRangeTrackingModes (APS.Text.Wpf): a
// range of one snapshot that can be moved onto an older or newer snapshot of the same document through the changes
// made between them, the tracking mode telling whether text inserted at its edges joins it.
using System;

namespace QuaneniaSoftware.Text
{
	[Flags]
	public enum TextRangeTrackingModes
	{
		/// <summary>Text inserted at either edge stays outside the range.</summary>
		Default = 0,
		/// <summary>Text inserted at either edge joins the range.</summary>
		ExpandBothEdges = 1
	}

	public readonly struct TextSnapshotRange
	{
		public TextSnapshotRange (ITextSnapshot snapshot, TextRange textRange)
		{
			Snapshot = snapshot ?? throw new ArgumentNullException (nameof (snapshot));
			TextRange = new TextRange (Math.Clamp (textRange.StartOffset, 0, snapshot.Length), Math.Clamp (textRange.EndOffset, 0, snapshot.Length));
		}

		public TextSnapshotRange (ITextSnapshot snapshot, int startOffset, int endOffset) : this (snapshot, new TextRange (startOffset, endOffset)) { }

		public ITextSnapshot Snapshot { get; }
		public TextRange TextRange { get; }
		public int StartOffset => TextRange.StartOffset;
		public int EndOffset => TextRange.EndOffset;
		public int Length => TextRange.Length;
		public ITextSnapshotLine StartLine => Snapshot.Lines[Snapshot.OffsetToPosition (StartOffset).Line];
		public ITextSnapshotLine EndLine => Snapshot.Lines[Snapshot.OffsetToPosition (EndOffset).Line];

		/// <summary>The same text's range in another snapshot of the document (older or newer).</summary>
		public TextSnapshotRange TranslateTo (ITextSnapshot snapshot, TextRangeTrackingModes trackingModes = TextRangeTrackingModes.Default)
		{
			bool expand = (trackingModes & TextRangeTrackingModes.ExpandBothEdges) != 0;
			int start = TextSnapshot.TranslateOffset (Snapshot, snapshot, StartOffset, !expand);
			// An empty range that does not expand stays empty, moving as its start does.
			int end = Length == 0 && !expand ? start : Math.Max (start, TextSnapshot.TranslateOffset (Snapshot, snapshot, EndOffset, expand));
			return new TextSnapshotRange (snapshot, start, end);
		}

		public override string ToString () => $"{TextRange} (version {Snapshot.Version})";
	}
}
