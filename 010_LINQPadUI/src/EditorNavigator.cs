/*
 * Keeps back and forward caret history for the query editor. NotifyCaretMoved records each jump of
 * three or more lines as two back entries, for the origin and the destination, and clears the
 * forward history. Navigating pops entries onto the opposite stack until one is still valid in the
 * current text, then moves the caret there; _navigating keeps that move from being recorded.
 */
namespace LINQPad.UI;

class EditorNavigator(QueryEditor editor)
{
	public readonly QueryEditor Editor = editor;
	QuaneniaSoftware.Text.ICodeDocument Document => Editor.Document;
	QuaneniaSoftware.Text.ITextSnapshot TextSnapshot => Document.CurrentSnapshot;

	Stack<NavigationRecord> _backStack = [ ], _forwardStack = [ ];

	bool _navigating = false;

	public void NotifyTextChanged()
	{
	}

	public void NotifyCaretMoved(QuaneniaSoftware.Text.TextPosition previousPos, QuaneniaSoftware.Text.TextPosition currentPos)
	{
		if (_navigating) return;
		if (TextSnapshot.Length < 5 || !IsRealMovement(previousPos.Line, currentPos.Line)) return;

		_forwardStack.Clear();

		// Past 75 entries, only the newest 50 are kept; Take reads from the top, so Reverse keeps
		// the newest entry on top of the new stack.
		if (_backStack.Count > 75)
			_backStack = new(_backStack.Take(50).Reverse());

		// Push previous (where we came from) and current (where we moved to)
		Push(previousPos); Push(currentPos);
	}

	public bool CanNavigateBack => _backStack.Count > 0;
	public bool CanNavigateForward => _forwardStack.Count > 0;

	public void NavigateBack() => Navigate(_backStack, _forwardStack);
	public void NavigateForward() => Navigate(_forwardStack, _backStack);

	void Navigate(Stack<NavigationRecord> stack, Stack<NavigationRecord> otherStack)
	{
		while (true)
		{
			if (stack.Count == 0) return;

			var record = stack.Pop();

			otherStack.Push(record);

			// Offsets belong to the snapshot they were recorded in, so they are mapped through
			// later edits; skipped entries stay on the other stack.
			var offset = record.SnapshotOffset.TranslateTo(Document.CurrentSnapshot);

			if (offset.IsDeleted) continue;
			if (offset.Offset < 0 || offset.Offset > Document.CurrentSnapshot.Length) continue;

			if (_backStack.Count > 0) // Avoid bouncing between several lines
				if (!IsRealMovement(Editor.ActiveView.Selection.CaretPosition.Line, offset.Line.Index))
					continue;

			_navigating = true;
			try
			{
				Editor.MoveCaret((int)offset);
			}
			finally
			{
				_navigating = false;
			}
			return;
		}
	}

	bool IsRealMovement(int line1, int line2)
		=> Math.Abs(line1 - line2) >= 3;

	void Push(QuaneniaSoftware.Text.TextPosition pos)
		=> _backStack.Push(new(new(TextSnapshot, TextSnapshot.PositionToOffset(pos))));

	record NavigationRecord(QuaneniaSoftware.Text.TextSnapshotOffset SnapshotOffset);
}
