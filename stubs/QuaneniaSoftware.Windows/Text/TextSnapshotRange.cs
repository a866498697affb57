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
		ExpandBothEdges = 1,
		// The other modes are described in TextVersioning.cs.
		AutoGrowInclusiveInclusive = 2,
		AutoShrinkExclusiveExclusive = 4,
		ElasticBoth = 8,
		MaintainIncludeAll = 16,
		RelativeStartFixed = 32,
		DoNotTrackOrDelete = 64
	}

	public readonly partial struct TextSnapshotRange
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
			=> Translate (snapshot, trackingModes);

		public override string ToString () => $"{TextRange} (version {Snapshot.Version})";
	}
}
