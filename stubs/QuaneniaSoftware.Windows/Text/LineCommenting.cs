// Stands in for the line commenting of the suite's text framework (QuaneniaSoftware.Text.ILineCommenter and
// ...Implementation.LineBasedLineCommenter, APS.Text.Wpf), a language service: it comments out the lines that a
// selection touches by putting the language's line-comment delimiter at their start, and uncomments them by taking
// the delimiter off (after their indent). A selection that ends at the start of a line leaves that line out; blank
// lines are left as they are. The edit actions CommentLines and UncommentLines run the language's commenter on a
// view's selection.
using System;
using System.Collections.Generic;
using System.Linq;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Implementation;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Primitives;

namespace QuaneniaSoftware.Text
{
	public interface ILineCommenter
	{
		void Comment (ITextSnapshot snapshot, ITextPositionRangeCollection positionRanges, ITextChangeOptions options);
		void Uncomment (ITextSnapshot snapshot, ITextPositionRangeCollection positionRanges, ITextChangeOptions options);
	}

	public static partial class TextChangeTypes
	{
		public static readonly ITextChangeType UncommentLines = new TextChangeType (nameof (UncommentLines));
	}
}

namespace QuaneniaSoftware.Text.Implementation
{
	public class LineBasedLineCommenter : ILineCommenter
	{
		/// <summary>The delimiter that starts a line comment (e.g. "--").</summary>
		public string StartDelimiter { get; set; }

		/// <summary>The lines that the ranges touch.</summary>
		internal static IEnumerable<ITextSnapshotLine> GetLines (ITextSnapshot snapshot, ITextPositionRangeCollection positionRanges)
		{
			int first = positionRanges.Min (r => r.FirstPosition.Line);
			int last = positionRanges.Max (r => r.LastPosition.Line - (r.LastPosition.Character == 0 && r.LastPosition.Line > r.FirstPosition.Line ? 1 : 0));
			return Enumerable.Range (first, Math.Max (1, last - first + 1)).Select (i => snapshot.Lines[i]);
		}

		public void Comment (ITextSnapshot snapshot, ITextPositionRangeCollection positionRanges, ITextChangeOptions options)
		{
			if (string.IsNullOrEmpty (StartDelimiter)) return;
			Apply (snapshot, TextChangeTypes.CommentLines, options, GetLines (snapshot, positionRanges)
				.Where (l => l.FirstNonWhitespaceCharacterOffset < l.EndOffset)
				.Select (l => (l.StartOffset, 0, StartDelimiter)));
		}

		public void Uncomment (ITextSnapshot snapshot, ITextPositionRangeCollection positionRanges, ITextChangeOptions options)
		{
			if (string.IsNullOrEmpty (StartDelimiter)) return;
			Apply (snapshot, TextChangeTypes.UncommentLines, options, GetLines (snapshot, positionRanges)
				.Where (l => l.Text.AsSpan (l.FirstNonWhitespaceCharacterOffset - l.StartOffset).StartsWith (StartDelimiter))
				.Select (l => (l.FirstNonWhitespaceCharacterOffset, StartDelimiter.Length, "")));
		}

		static void Apply (ITextSnapshot snapshot, ITextChangeType type, ITextChangeOptions options, IEnumerable<(int Offset, int Length, string Text)> edits)
		{
			options ??= new TextChangeOptions ();
			options.OffsetDelta = TextChangeOffsetDelta.SequentialOnly;
			var change = snapshot.CreateTextChange (type, options);
			foreach (var (offset, length, text) in edits) change.ReplaceText (offset, length, text);
			change.Apply ();
		}
	}
}

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor
{
	using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Implementation;

	public static partial class EditorCommands
	{
		public static readonly EditActionBase CommentLines = new CommentLinesAction ();
		public static readonly EditActionBase UncommentLines = new UncommentLinesAction ();
	}
}

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor.Implementation
{
	/// <summary>Comments or uncomments the lines of the view's selection with its document's language's commenter.</summary>
	static class LineCommentActions
	{
		public static ILineCommenter GetCommenter (EditorView v) => (v.SyntaxEditor.Document as ICodeDocument)?.Language?.GetService<ILineCommenter> ();

		public static void Run (EditorView v, bool comment)
		{
			var snapshot = v.CurrentSnapshot;
			var ranges = new TextPositionRangeCollection ([new (snapshot.OffsetToPosition (v.FirstOffset), snapshot.OffsetToPosition (v.FirstOffset + v.Length))]);
			var options = new TextChangeOptions { CanMergeIntoPreviousChange = false };
			if (comment) GetCommenter (v).Comment (snapshot, ranges, options);
			else GetCommenter (v).Uncomment (snapshot, ranges, options);
		}
	}

	public class CommentLinesAction () : EditActionBase ("Comment Lines", v => LineCommentActions.Run (v, true), true)
	{
		public override bool CanExecute (IEditorView view) => base.CanExecute (view) && LineCommentActions.GetCommenter ((EditorView)view) != null;
	}

	public class UncommentLinesAction () : EditActionBase ("Uncomment Lines", v => LineCommentActions.Run (v, false), true)
	{
		public override bool CanExecute (IEditorView view) => base.CanExecute (view) && LineCommentActions.GetCommenter ((EditorView)view) != null;
	}
}
