using LINQPad.UI;
using LINQPad.UI.EditorTagging;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Implementation;

namespace LINQPad.GUI.Tests;

/// <summary>
/// An AI edit shown as a diff, as the editor's changes panel and diff headers make it (ChangesPanel.AddDiff,
/// DiffHeaderTag.Accept/Revert, ChangesPanel.RevertAll): the document changes they make with their undo actions, and the
/// inserted lines' range as it follows typing. (The panel and headers themselves are WPF elements.)
/// </summary>
public class DiffReviewTests
{
	sealed class Diff
	{
		public ITextVersionRange Inserted;
		public string DeletedText;
		public bool HasTags;
	}

	/// <summary>ChangesPanel.AddDiff: replaces the lines with the inserted text as one ApplyAIChange step whose undo clears the
	/// diff's tags and whose redo recreates them.</summary>
	static Diff AddDiff (CodeDocument doc, int lineIndex, int deletedLineCount, string insertedText, BatchKey batchKey)
	{
		var snapshot = doc.CurrentSnapshot;
		int offset1 = snapshot.Lines[lineIndex].TextRange.StartOffset, offset2 = snapshot.Lines[lineIndex + deletedLineCount].TextRange.StartOffset;
		var diff = new Diff { DeletedText = snapshot.GetSubstring (new TextRange (offset1, offset2)) };
		void CreateTags (DiffPos pos)
		{
			diff.Inserted = new TextSnapshotRange (doc.CurrentSnapshot, pos.StartOffset, pos.StartOffset + pos.InsertionLength).ToVersionRange (TextRangeTrackingModes.AutoShrinkExclusiveExclusive);
			diff.HasTags = true;
		}
		var initialPos = new DiffPos (offset1, insertedText.Length, insertedText.Count (c => c == '\n'));
		var change = doc.CreateTextChange (CustomTextChangeType.ApplyAIChange, new TextChangeOptions { CanMergeIntoPreviousChange = false, CustomData = new DiffEditorUndoRedo (() => diff.HasTags = false, () => CreateTags (initialPos), batchKey) });
		change.ReplaceText (new TextRange (offset1, offset2), insertedText);
		change.Apply ();
		CreateTags (initialPos);
		return diff;
	}

	/// <summary>DiffHeaderTag.GetDiffPos.</summary>
	static DiffPos GetDiffPos (CodeDocument doc, Diff diff)
	{
		var range = diff.Inserted.Translate (doc.CurrentSnapshot);
		return new DiffPos (range.StartOffset, range.Length, doc.CurrentSnapshot.GetSubstring (range).Count (c => c == '\n'));
	}

	/// <summary>DiffHeaderTag.Accept (accept: true) and Revert: one step whose undo recreates the diff's tags where they were.</summary>
	static void AcceptOrRevert (CodeDocument doc, Diff diff, bool accept)
	{
		var pos = GetDiffPos (doc, diff);
		diff.HasTags = false;
		var options = new TextChangeOptions { CanMergeIntoPreviousChange = false, CustomData = new DiffEditorUndoRedo (Undo: () =>
		{
			diff.Inserted = new TextSnapshotRange (doc.CurrentSnapshot, pos.StartOffset, pos.StartOffset + pos.InsertionLength).ToVersionRange (TextRangeTrackingModes.AutoShrinkExclusiveExclusive);
			diff.HasTags = true;
		}, Redo: () => diff.HasTags = false, null) };
		var change = doc.CreateTextChange (accept ? CustomTextChangeType.AcceptAIChange : CustomTextChangeType.RevertAIChange, options);
		if (accept) change.InsertText (diff.Inserted.Translate (doc.CurrentSnapshot).StartOffset, "");
		else change.ReplaceText (diff.Inserted.Translate (doc.CurrentSnapshot), diff.DeletedText);
		change.Apply ();
	}

	static string InsertedText (CodeDocument doc, Diff diff) => doc.CurrentSnapshot.GetSubstring (diff.Inserted.Translate (doc.CurrentSnapshot));

	[Fact]
	public void AI_edit_is_shown_as_a_diff_and_accepted_or_reverted ()
	{
		var doc = new CodeDocument ();
		EditorUndoRedo.Attach (doc.UndoHistory);
		doc.SetText ("var a = 1;\nvar b = 2;\nvar c = 3;\n");
		var batch = new BatchKey ();
		var first = AddDiff (doc, 1, 1, "var b = 20;\nvar d = 4;\n", batch);
		var second = AddDiff (doc, 0, 0, "// header\n", batch);
		Assert.Equal ("// header\nvar a = 1;\nvar b = 20;\nvar d = 4;\nvar c = 3;\n", doc.CurrentSnapshot.Text);
		Assert.Equal ("var b = 20;\nvar d = 4;\n", InsertedText (doc, first));

		// Typing at the inserted lines' edges stays outside them; typing inside joins them.
		doc.InsertText (TextChangeTypes.Typing, doc.CurrentSnapshot.Text.IndexOf ("var b"), "x");
		doc.InsertText (TextChangeTypes.Typing, doc.CurrentSnapshot.Text.IndexOf ("= 20"), "y");
		Assert.Equal ("var b y= 20;\nvar d = 4;\n", InsertedText (doc, first));

		// Revert puts the deleted lines back; undoing the revert brings the AI lines and the diff back.
		AcceptOrRevert (doc, first, accept: false);
		Assert.Equal ("// header\nvar a = 1;\nxvar b = 2;\nvar c = 3;\n", doc.CurrentSnapshot.Text);
		Assert.False (first.HasTags);
		doc.UndoHistory.Undo ();
		Assert.True (first.HasTags);
		Assert.Equal ("var b y= 20;\nvar d = 4;\n", InsertedText (doc, first));

		// Accept keeps the text as one step of its own; undoing it shows the diff again, redoing it clears it.
		AcceptOrRevert (doc, first, accept: true);
		Assert.False (first.HasTags);
		Assert.Equal (CustomTextChangeType.AcceptAIChange, doc.UndoHistory.UndoStack.GetTextChange (0).Type);
		doc.UndoHistory.Undo ();
		Assert.True (first.HasTags);
		doc.UndoHistory.Redo ();
		Assert.False (first.HasTags);

		// ChangesPanel.RevertAll: when the AI edits are the newest steps, undoing them (one batch) removes the text and the diffs.
		var doc2 = new CodeDocument ();
		EditorUndoRedo.Attach (doc2.UndoHistory);
		doc2.SetText ("a\nb\n");
		var batch2 = new BatchKey ();
		var d1 = AddDiff (doc2, 0, 1, "A\n", batch2);
		var d2 = AddDiff (doc2, 1, 0, "B0\n", batch2);
		var stack = doc2.UndoHistory.UndoStack;
		var count = Enumerable.Range (0, stack.Count).TakeWhile (i => stack.GetTextChange (i) is var c && c.Type == CustomTextChangeType.ApplyAIChange && c.CustomData is DiffEditorUndoRedo).Count ();
		Assert.Equal (2, count);
		doc2.UndoHistory.Undo (count);
		Assert.Equal ("a\nb\n", doc2.CurrentSnapshot.Text);
		Assert.False (d1.HasTags || d2.HasTags);
	}
}
