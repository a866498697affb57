// Stands in for the version-tracking part of the suite's text framework (QuaneniaSoftware.Text, APS.Text.Wpf): a
// range kept against a document's versions (ITextVersionRange), which moves with the edits made after it was taken and
// knows when the text it covered was deleted; an offset kept the same way (TextSnapshotOffset); and the rest of a
// snapshot range's members. The tracking modes say what happens to text inserted at a range's edges:
//   Default, AutoShrinkExclusiveExclusive  the edges are exclusive: text inserted at either edge stays outside;
//   ExpandBothEdges, AutoGrowInclusiveInclusive, ElasticBoth, MaintainIncludeAll  text inserted at either edge joins it;
//   RelativeStartFixed  the start stays before text inserted at it (an empty range stays in front of such text);
//   DoNotTrackOrDelete  the offsets are kept as they are (cut to the text's length) and the range is never deleted.
// A non-empty range whose whole text one edit deletes is deleted (IsDeleted); it then stays an empty range where the
// text was.
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaneniaSoftware.Text
{
	/// <summary>A range of a document's text that follows the edits made to it.</summary>
	public interface ITextVersionRange
	{
		TextRangeTrackingModes TrackingModes { get; }
		/// <summary>The range in the snapshot (older or newer than the one it was taken in).</summary>
		TextSnapshotRange Translate (ITextSnapshot snapshot);
	}

	sealed class TextVersionRange (TextSnapshotRange range, TextRangeTrackingModes trackingModes) : ITextVersionRange
	{
		public TextRangeTrackingModes TrackingModes => trackingModes;
		public TextSnapshotRange Translate (ITextSnapshot snapshot) => range.TranslateTo (snapshot, trackingModes);
		public override string ToString () => range.ToString ();
	}

	public enum TextOffsetTrackingMode
	{
		/// <summary>An offset inside text that an edit deletes is deleted.</summary>
		Default,
		/// <summary>An offset inside deleted text moves to where the text was, and is not deleted.</summary>
		Surrounding
	}

	/// <summary>An offset of a snapshot, which can be moved onto another snapshot of the same document.</summary>
	public readonly struct TextSnapshotOffset
	{
		public TextSnapshotOffset (ITextSnapshot snapshot, int offset) : this (snapshot, offset, false) { }

		TextSnapshotOffset (ITextSnapshot snapshot, int offset, bool isDeleted)
		{
			Snapshot = snapshot ?? throw new ArgumentNullException (nameof (snapshot));
			Offset = Math.Clamp (offset, 0, snapshot.Length);
			IsDeleted = isDeleted;
		}

		public ITextSnapshot Snapshot { get; }
		public int Offset { get; }
		/// <summary>The character at the offset was deleted on the way to this snapshot.</summary>
		public bool IsDeleted { get; }
		public TextPosition Position => Snapshot.OffsetToPosition (Offset);
		public ITextSnapshotLine Line => Snapshot.Lines[Position.Line];

		public TextSnapshotOffset TranslateTo (ITextSnapshot snapshot, TextOffsetTrackingMode trackingMode = TextOffsetTrackingMode.Default)
		{
			int offset = Offset;
			bool deleted = IsDeleted;
			foreach (var op in TextSnapshot.OperationsBetween (Snapshot, snapshot))
			{
				if (trackingMode == TextOffsetTrackingMode.Default && offset > op.Offset && offset < op.Offset + op.DeletedText.Length)
					deleted = true;
				offset = op.Translate (offset, false);
			}
			return new TextSnapshotOffset (snapshot, offset, deleted);
		}

		public static explicit operator int (TextSnapshotOffset offset) => offset.Offset;

		public override string ToString () => $"{Offset} (version {Snapshot.Version})";
	}

	public readonly partial struct TextSnapshotRange
	{
		TextSnapshotRange (ITextSnapshot snapshot, int startOffset, int endOffset, bool isDeleted) : this (snapshot, startOffset, endOffset)
			=> IsDeleted = isDeleted;

		/// <summary>The text the range covered was deleted on the way to this snapshot.</summary>
		public bool IsDeleted { get; }
		public bool IsZeroLength => Length == 0;
		public TextPosition StartPosition => Snapshot.OffsetToPosition (StartOffset);
		public TextPosition EndPosition => Snapshot.OffsetToPosition (EndOffset);

		public bool Contains (int offset) => offset >= StartOffset && offset < EndOffset;
		public bool Contains (TextRange range) => range.StartOffset >= StartOffset && range.EndOffset <= EndOffset;
		/// <summary>The two share at least one character.</summary>
		public bool OverlapsWith (TextSnapshotRange range) => StartOffset < range.EndOffset && range.StartOffset < EndOffset;
		/// <summary>The two share a character or touch (an empty range inside or at the edge of the other counts).</summary>
		public bool IntersectsWith (TextSnapshotRange range) => StartOffset <= range.EndOffset && range.StartOffset <= EndOffset;

		/// <summary>This range, kept against the document's later (and earlier) versions.</summary>
		public ITextVersionRange ToVersionRange (TextRangeTrackingModes trackingModes) => new TextVersionRange (this, trackingModes);

		public static implicit operator TextRange (TextSnapshotRange range) => range.TextRange;

		TextSnapshotRange Translate (ITextSnapshot snapshot, TextRangeTrackingModes modes)
		{
			if (snapshot == Snapshot) return this;
			if ((modes & TextRangeTrackingModes.DoNotTrackOrDelete) != 0)
				return new TextSnapshotRange (snapshot, StartOffset, EndOffset, IsDeleted);

			const TextRangeTrackingModes expanding = TextRangeTrackingModes.ExpandBothEdges | TextRangeTrackingModes.AutoGrowInclusiveInclusive
				| TextRangeTrackingModes.ElasticBoth | TextRangeTrackingModes.MaintainIncludeAll;
			bool expand = (modes & expanding) != 0, startBefore = expand || (modes & TextRangeTrackingModes.RelativeStartFixed) != 0;
			int start = StartOffset, end = EndOffset;
			bool deleted = IsDeleted;
			foreach (var op in TextSnapshot.OperationsBetween (Snapshot, snapshot))
			{
				int deleteEnd = op.Offset + op.DeletedText.Length;
				if (start < end && op.DeletedText.Length > 0 && op.Offset <= start && end <= deleteEnd)
				{
					deleted = true;
					start = end = op.Offset;
					continue;
				}
				bool empty = start == end;
				start = op.Translate (start, !startBefore);
				// An empty range that does not expand stays empty, moving as its start does.
				end = empty && !expand ? start : Math.Max (start, op.Translate (end, expand));
			}
			return new TextSnapshotRange (snapshot, start, end, deleted);
		}
	}

	public partial interface ITextSnapshot
	{
		/// <summary>The whole snapshot as a range.</summary>
		TextSnapshotRange SnapshotRange { get; }
		string GetSubstring (int offset, int length);
		/// <summary>The word (letters, digits, underscores) that holds the offset or ends at it; an empty range when none does.</summary>
		TextRange GetWordTextRange (int offset);
		string GetWordText (int offset);
	}

	sealed partial class TextSnapshot
	{
		public TextSnapshotRange SnapshotRange => new (this, 0, Length);

		public string GetSubstring (int offset, int length) => GetSubstring (new TextRange (offset, offset + Math.Max (0, length)));

		public TextRange GetWordTextRange (int offset)
		{
			static bool IsWord (char c) => char.IsLetterOrDigit (c) || c == '_';
			int start = Math.Clamp (offset, 0, Length), end = start;
			while (start > 0 && IsWord (Text[start - 1])) start--;
			while (end < Length && IsWord (Text[end])) end++;
			return new TextRange (start, end);
		}

		public string GetWordText (int offset) => GetSubstring (GetWordTextRange (offset));

		/// <summary>The operations that lead from one snapshot of a document to another, in the order they apply: the
		/// changes made since, or (to an older snapshot) their inverses, newest first.</summary>
		internal static IEnumerable<TextChangeOperation> OperationsBetween (ITextSnapshot from, ITextSnapshot to)
		{
			if (from == to) yield break;
			if (from?.Document != to?.Document) throw new ArgumentException ("The snapshots are not of the same document.");
			var forward = new List<TextChangeOperation> ();
			for (var s = (TextSnapshot)from; s != null; s = s._next)
				if (s == to)
				{
					foreach (var op in forward) yield return op;
					yield break;
				}
				else if (s._nextChange != null) forward.AddRange (s._nextChange.Operations);

			var changes = new List<TextChange> ();
			for (var s = (TextSnapshot)to; s != from; s = s._next)
				changes.Add (s._nextChange);
			for (int i = changes.Count - 1; i >= 0; i--)
				foreach (var op in changes[i].Operations.Reverse ())
					yield return op.Inverse;
		}
	}

	/// <summary>A range of positions (a selection of a view), from its first to its last position.</summary>
	public readonly record struct TextPositionRange (TextPosition FirstPosition, TextPosition LastPosition);

	/// <summary>The ranges of a selection, in the order they were made.</summary>
	public interface ITextPositionRangeCollection : IReadOnlyList<TextPositionRange>
	{
	}

	public sealed class TextPositionRangeCollection (IEnumerable<TextPositionRange> ranges) : List<TextPositionRange> (ranges), ITextPositionRangeCollection
	{
	}

	public static class TextRangeExtensions
	{
		/// <summary>The range in the document's current snapshot.</summary>
		public static TextSnapshotRange Snapshot (this TextRange range, ITextDocument document) => new (document.CurrentSnapshot, range);
	}
}
