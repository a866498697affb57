using QuaneniaSoftware.Text.Undo;

namespace LINQPad.UI;

/// <summary>
/// Pairs an undo action with its matching redo action.
/// </summary>
record EditorUndoRedo(Action Undo, Action Redo)
{
	/// <summary>
	/// Runs the actions of the undo history's steps that carry them (as their custom data) when those steps are undone or
	/// redone.
	/// </summary>
	public static void Attach(IUndoHistory history)
	{
		history.StepUndone += (_, e) => (e.Step.CustomData as EditorUndoRedo)?.Undo?.Invoke();
		history.StepRedone += (_, e) => (e.Step.CustomData as EditorUndoRedo)?.Redo?.Invoke();
	}
}
