// Stands in for the text-change part of the suite's text framework (QuaneniaSoftware.Text, APS.Text.Wpf): a change of
// a document made of operations (insert, delete, replace) that is built against one snapshot and applied at once,
// making the document's next snapshot; its type and options (custom data for the undo history, merging with the
// previous change, how the offsets of later operations are read); and the line terminators that GetText can use.
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaneniaSoftware.Text
{
	/// <summary>What kind of edit a change is (typing, auto-complete, a custom kind of the host …).</summary>
	public interface ITextChangeType
	{
		string Key { get; }
	}

	public class TextChangeType : ITextChangeType
	{
		public TextChangeType (string key) => Key = key;

		public string Key { get; }

		public override string ToString () => Key;
	}

	public static partial class TextChangeTypes
	{
		public static readonly ITextChangeType AutoComplete = new TextChangeType (nameof (AutoComplete));
		public static readonly ITextChangeType CommentLines = new TextChangeType (nameof (CommentLines));
		public static readonly ITextChangeType Custom = new TextChangeType (nameof (Custom));
		public static readonly ITextChangeType TextReplacement = new TextChangeType (nameof (TextReplacement));
		/// <summary>Typed text; consecutive typed insertions make one undo step.</summary>
		public static readonly ITextChangeType Typing = new TextChangeType (nameof (Typing));
	}

	public enum LineTerminator
	{
		CarriageReturnNewline,
		Newline
	}

	/// <summary>How the offsets given to the second and later operations of one change are read.</summary>
	public enum TextChangeOffsetDelta
	{
		/// <summary>In the text as the earlier operations of the change left it.</summary>
		None,
		/// <summary>In the snapshot the change was made against; the operations come in ascending order.</summary>
		SequentialOnly,
		/// <summary>In the snapshot the change was made against, in any order: each is moved by the earlier operations.</summary>
		ChangeRange
	}

	public interface ITextChangeOptions
	{
		/// <summary>Kept with the change (and its undo step) for the host.</summary>
		object CustomData { get; set; }
		bool RetainSelection { get; set; }
		bool CanMergeIntoPreviousChange { get; set; }
		TextChangeOffsetDelta OffsetDelta { get; set; }
	}

	/// <summary>A change to a document: operations gathered against a snapshot, then applied as one edit.</summary>
	public interface ITextChange
	{
		ITextChangeType Type { get; }
		object CustomData { get; }
		/// <summary>The operations as applied (empty until the change is applied).</summary>
		IReadOnlyList<ITextChangeOperation> Operations { get; }
		void InsertText (int offset, string text);
		void DeleteText (int offset, int length);
		void DeleteText (TextRange range);
		void ReplaceText (int offset, int length, string text);
		void ReplaceText (TextRange range, string text);
		/// <summary>Applies the operations to the document (once); false when it was applied before or has none.</summary>
		bool Apply ();
		/// <summary>Applies the operations; the view that shows the ranges (a selection) moves them with the change.</summary>
		bool Apply (ITextPositionRangeCollection positionRanges, TextRangeTrackingModes trackingModes);
	}

	/// <summary>One applied operation, its offset in the text that the operations before it left.</summary>
	sealed record TextChangeOperation (int Offset, string DeletedText, string InsertedText) : ITextChangeOperation
	{
		public int StartOffset => Offset;
		public int DeletionLength => DeletedText.Length;
		public bool IsProgrammaticTextReplacement { get; init; }

		public TextChangeOperation Inverse => new (Offset, InsertedText, DeletedText);

		/// <summary>Moves an offset of the text before the operation into the text after it. An offset at the
		/// operation (or inside what it deletes) goes before the inserted text, or after it when <paramref name="after"/>.</summary>
		public int Translate (int offset, bool after)
		{
			if (offset < Offset) return offset;
			if (offset >= Offset + DeletedText.Length && (offset > Offset || DeletedText.Length > 0))
				return offset - DeletedText.Length + InsertedText.Length;
			return after ? Offset + InsertedText.Length : Offset;
		}
	}

	sealed class TextChange : ITextChange
	{
		readonly CodeDocument _document;
		readonly List<(int Offset, int Length, string Text)> _requests = new ();
		bool _applied;

		public TextChange (CodeDocument document, ITextSnapshot snapshot, ITextChangeType type, ITextChangeOptions options)
		{
			_document = document;
			Snapshot = snapshot;
			Type = type ?? TextChangeTypes.Custom;
			Options = options;
		}

		/// <summary>An applied change made of operations that are already resolved (undo, redo, merged steps).</summary>
		public TextChange (ITextChangeType type, ITextChangeOptions options, IReadOnlyList<TextChangeOperation> operations)
		{
			Type = type;
			Options = options;
			Operations = operations;
			_applied = true;
		}

		/// <summary>The snapshot the change was made against.</summary>
		public ITextSnapshot Snapshot { get; }
		public ITextChangeType Type { get; }
		public ITextChangeOptions Options { get; }
		public object CustomData => Options?.CustomData;
		/// <summary>The operations as applied (set by Apply).</summary>
		public IReadOnlyList<TextChangeOperation> Operations { get; private set; }
		IReadOnlyList<ITextChangeOperation> ITextChange.Operations => Operations ?? [];

		public void InsertText (int offset, string text) => Add (offset, 0, text);
		public void DeleteText (int offset, int length) => Add (offset, length, "");
		public void DeleteText (TextRange range) => Add (range.StartOffset, range.Length, "");
		public void ReplaceText (int offset, int length, string text) => Add (offset, length, text);
		public void ReplaceText (TextRange range, string text) => Add (range.StartOffset, range.Length, text);

		void Add (int offset, int length, string text)
		{
			if (_applied) throw new InvalidOperationException ("The text change was already applied.");
			if (length < 0) throw new ArgumentOutOfRangeException (nameof (length));
			_requests.Add ((offset, length, text ?? ""));
		}

		public bool Apply (ITextPositionRangeCollection positionRanges, TextRangeTrackingModes trackingModes) => Apply ();

		public bool Apply ()
		{
			if (_applied) return false;
			_applied = true;
			return _document.Apply (this);
		}

		/// <summary>The operations against <paramref name="current"/> (the document's snapshot now), built from the
		/// requests as the options' OffsetDelta reads them; offsets outside the text are clamped.</summary>
		internal void Resolve (TextSnapshot current)
		{
			var ops = new List<TextChangeOperation> ();
			var text = new System.Text.StringBuilder (current.Text);
			var fromBase = (Options?.OffsetDelta ?? TextChangeOffsetDelta.None) != TextChangeOffsetDelta.None;
			foreach (var (offset, length, insert) in _requests)
			{
				int start = offset, end = offset + length;
				// The document moved on since the change was made: its offsets follow the edits made since.
				if (Snapshot != current)
				{
					start = TextSnapshot.TranslateOffset (Snapshot, current, start, true);
					end = Math.Max (start, TextSnapshot.TranslateOffset (Snapshot, current, end, false));
				}
				if (fromBase)
				{
					start = ops.Aggregate (start, (o, op) => op.Translate (o, true));
					end = Math.Max (start, ops.Aggregate (end, (o, op) => op.Translate (o, true)));
				}
				start = Math.Clamp (start, 0, text.Length);
				end = Math.Clamp (end, start, text.Length);
				var op = new TextChangeOperation (start, text.ToString (start, end - start), insert) { IsProgrammaticTextReplacement = Type == TextChangeTypes.TextReplacement };
				text.Remove (start, end - start).Insert (start, insert);
				ops.Add (op);
			}
			Operations = ops;
		}
	}
}

namespace QuaneniaSoftware.Text.Implementation
{
	public class TextChangeOptions : ITextChangeOptions
	{
		public object CustomData { get; set; }
		public bool RetainSelection { get; set; }
		public bool CanMergeIntoPreviousChange { get; set; } = true;
		public TextChangeOffsetDelta OffsetDelta { get; set; }
	}
}
