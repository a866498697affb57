using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Undo;
using LINQPad.UI.EditorTagging;

namespace LINQPad.UI;

/// <summary>
/// The program's part in saving and restoring an editor's undo history: it names the program's own kinds of change,
/// and keeps which steps belong to one batch (an AI edit applied in several steps is undone as one). The actions that
/// an AI edit's steps carry (which clear or recreate its diff headers) belong to the editor they were made in and are
/// not saved: a restored step is undone as a plain batch step.
/// </summary>
class SyntaxEditorSerialHelper : IUndoHistorySerialHelper
{
	readonly Dictionary<object, int> _batchIDs = new ();
	readonly Dictionary<int, CustomUndoBatch> _batches = new ();

	public ITextChangeType GetTextChangeType (string key) => CustomTextChangeType.All.FirstOrDefault (t => t.Key == key);

	public void WriteCustomData (BinaryWriter writer, object customData)
	{
		// 0: none; otherwise the batch's number within this history.
		if (customData is ICustomUndoBatch { BatchKey: { } key })
		{
			if (!_batchIDs.TryGetValue (key, out var id)) _batchIDs[key] = id = _batchIDs.Count + 1;
			writer.Write (id);
		}
		else
			writer.Write (0);
	}

	public object ReadCustomData (BinaryReader reader)
	{
		var id = reader.ReadInt32 ();
		if (id == 0) return null;
		if (!_batches.TryGetValue (id, out var batch)) _batches[id] = batch = new CustomUndoBatch (new BatchKey ());
		return batch;
	}
}
