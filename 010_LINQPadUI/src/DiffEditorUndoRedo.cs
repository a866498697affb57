using System;
using QuaneniaSoftware.Text.Undo;
using LINQPad.UI.EditorTagging;

namespace LINQPad.UI
{
	/// <summary>
	/// Undo entry that also hands its BatchKey to Quanenia's ICustomUndoBatch for grouping.
	/// </summary>
	internal record DiffEditorUndoRedo(Action Undo, Action Redo, BatchKey BatchKey) : EditorUndoRedo(Undo, Redo), ICustomUndoBatch
	{
		object ICustomUndoBatch.BatchKey => BatchKey;
	}
}
