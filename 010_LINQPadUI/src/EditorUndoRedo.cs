namespace LINQPad.UI;

/// <summary>
/// Pairs an undo action with its matching redo action.
/// </summary>
record EditorUndoRedo(Action Undo, Action Redo);
