/*
 * Recalls earlier entries into a text box with Up and Down, like a command-line history.
 * AcceptEntry stores committed text and moves a repeat to the end. HandleArrowKeys, called on key
 * down, walks a scratch copy so edits to recalled entries stay in the copy. The text typed before
 * browsing is kept aside and shown again past the newest entry. StartEntry or CancelEntry puts the
 * position just past the end.
 */
using LINQPad.UI.Lexing;

namespace LINQPad.UI;

internal class TextBoxHistorian
{
	public TextBoxHistorian()
	{
	}
	
	List<string> _history = new List<string>();
	int _historyIndex = 0;
	string _currentEntryText;
	string[] _historyScratch;

	public void StartEntry(string initialText = "")
	{
		CancelEntry();
		
		if (initialText.IsEmpty())
			_currentEntryText = "";
		else
		{
			int pos = _history.IndexOf(initialText);
			if (pos >= 0) // bring the repeated line to the end of the history
			{
				_historyScratch    = _history.Where(x => x != initialText).Append(initialText).ToArray();
				_historyIndex = _history.Count - 1;
			}
		}
	}

	public void AcceptEntry(string entry)
	{
		if (entry.Length == 0) return;
		
		// Only a new entry trims the oldest, and only once the count exceeds 100, so up to 101
		// entries are kept.
		if (_history.Contains(entry))
			_history.Remove(entry);
		else
			if (_history.Count > 100)
				_history.RemoveAt(0);

		_history.Add(entry);
		_historyIndex = _history.Count - 1;
		_currentEntryText = null;
		_historyScratch = null;
	}

	public void CancelEntry()
	{
		_historyIndex = _history.Count;
		_historyScratch = null;
		_currentEntryText = null;
	}

	public bool HandleArrowKeys(TextBox txt, KeyEventArgs e)
	{
		var modifiers = KeyboardManager.Modifiers;

		if ((e.Key == Key.Up && modifiers == ModifierKeys.None || AllCommands.PreviousItemInList.InputGestures.Matches(e)) && _historyIndex > 0 && txt.GetLineIndexFromCharacterIndex(txt.CaretIndex) == 0)
		{
			CreateScratch();

			// For example, with history a, b, c, index 3 and typed text x, Up saves x here, sets
			// the index to 2 and shows c. A later Down stores any edit to c in the copy and
			// restores x.
			if (_historyIndex == _historyScratch.Length)
				_currentEntryText = txt.Text;
			
			else
				_historyScratch[_historyIndex] = txt.Text;

			_historyIndex--;
			txt.Text = _historyScratch[_historyIndex];
            e.Handled = true;
			return true;
		}

		if ((e.Key == Key.Down && modifiers == ModifierKeys.None || AllCommands.NextItemInList.InputGestures.Matches(e)) && _historyIndex < _history.Count && _historyScratch != null && txt.GetLineIndexFromCharacterIndex(txt.CaretIndex) == txt.LineCount - 1)
		{
			if (_historyIndex + 1 == _historyScratch.Length && _currentEntryText == null)
				return false;

			_historyScratch[_historyIndex] = txt.Text;
			_historyIndex++;
			txt.Text = _historyIndex == _historyScratch.Length ? _currentEntryText : _historyScratch[_historyIndex];
			e.Handled = true;
			return true;
		}

		return false;
	}
	
	void CreateScratch()
	{
		if (_historyScratch == null)
			_historyScratch = _history.ToArray();
	}
}
