using LINQPad.UI;
using LINQPad.UI.EditorTagging;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Implementation;

namespace LINQPad.GUI.Tests;

public class UndoHistoryTests
{
	/// <summary>
	/// A query's undo history is saved with its text and restored into a document with that text: typing is undone
	/// step by step, and an AI edit made of two steps of one batch is undone as one, after typing's redo is kept.
	/// Data that is not an undo history is refused.
	/// </summary>
	[Fact]
	public void Undo_history_is_saved_and_restored ()
	{
		var doc = new CodeDocument ();
		doc.SetText ("select 1");
		doc.InsertText (TextChangeTypes.Typing, 8, "\nfrom t");
		var batch = new CustomUndoBatch (new BatchKey ());
		doc.InsertText (CustomTextChangeType.ApplyAIChange, 0, "-- AI\n", new TextChangeOptions { CustomData = batch, CanMergeIntoPreviousChange = false });
		doc.AppendText (CustomTextChangeType.ApplyAIChange, "\nwhere x = 1", new TextChangeOptions { CustomData = batch, CanMergeIntoPreviousChange = false });
		doc.InsertText (TextChangeTypes.Typing, 0, "x", new TextChangeOptions { CanMergeIntoPreviousChange = false });
		doc.UndoHistory.Undo ();   // the "x" goes to the redo stack
		var data = UndoHistorySerializer.Serialize (doc.UndoHistory).ToArray ();

		var restored = new CodeDocument ();
		restored.SetText (doc.CurrentSnapshot.Text);
		Assert.True (UndoHistorySerializer.Deserialize (restored.UndoHistory, data));
		Assert.Equal (CustomTextChangeType.ApplyAIChange, restored.UndoHistory.UndoStack.GetTextChange (0).Type);

		restored.UndoHistory.Redo ();
		Assert.Equal ("x-- AI\nselect 1\nfrom t\nwhere x = 1", restored.CurrentSnapshot.Text);
		restored.UndoHistory.Undo ();
		restored.UndoHistory.Undo ();   // both steps of the AI edit
		Assert.Equal ("select 1\nfrom t", restored.CurrentSnapshot.Text);
		restored.UndoHistory.Undo ();
		Assert.Equal ("select 1", restored.CurrentSnapshot.Text);

		Assert.False (UndoHistorySerializer.Deserialize (new CodeDocument ().UndoHistory, [1, 2, 3, 4, 5, 6, 7, 8]));
	}
}
