using LINQPad.UI;
using LINQPad.UI.EditorTagging;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Implementation;

namespace LINQPad.GUI.Tests;

public class UndoHistoryTests
{
	/// <summary>
	/// A query's undo history is saved with its text in the query's file (as QueryControl.SaveTo does) and restored on
	/// open into a document with that text (as QueryControl's constructor does): typing is undone step by step, and an AI
	/// edit made of two steps of one batch is undone as one, after typing's redo is kept. Data that is not an undo
	/// history is refused.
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
		var path = Path.Combine (Path.GetTempPath (), "lp_undo_" + Guid.NewGuid ().ToString ("N") + ".linq");
		var query = new QueryCore { QueryKind = ScriptLanguage.SQL };
		query.SetSource (doc.CurrentSnapshot.Text);
		query.UndoData = UndoHistorySerializer.Serialize (doc.UndoHistory).ToArray ();
		query.SaveAs (path);

		var opened = new QueryCore ();
		opened.Open (path, false, true, null, null);
		File.Delete (path);
		var restored = new CodeDocument ();
		restored.SetText (opened.Source);
		Assert.True (UndoHistorySerializer.Deserialize (restored.UndoHistory, opened.UndoData));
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
