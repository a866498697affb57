// Stands in for the view part of the suite's WPF syntax editor (QuaneniaSoftware.Windows.Controls.SyntaxEditor):
// IEditorView with its selection, scroll state and scroller, and the EditorView control. The view here shows its
// editor's document in a WPF TextBox (its text area): what is typed there becomes a change of the document (a run
// of typed characters is one undo step; the TextBox's undo and redo are the document's), each new snapshot of the
// document is shown in the TextBox with the selection carried over the change, the selection is the TextBox's, and
// scrolling moves the TextBox's own scroll viewer. A view line is a line of the text as the TextBox lays it out.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Primitives;

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor
{
	public partial interface IEditorView
	{
		IEditorViewScrollState ScrollState { get; }
		IEditorViewScroller Scroller { get; }
		double DefaultCharacterWidth { get; }
		/// <summary>The height of a line in the editor's font.</summary>
		double DefaultLineHeight { get; }
		SyntaxEditor SyntaxEditor { get; }
		ITextSnapshot CurrentSnapshot { get; }
		IEditorViewSelection Selection { get; }
		/// <summary>The element that shows the text and takes the keyboard focus.</summary>
		FrameworkElement VisualElement { get; }
		string SelectedText { get; }
		/// <summary>Replaces the selection (or inserts at the caret) as one change of the document.</summary>
		bool ReplaceSelectedText (ITextChangeType type, string text);
		/// <summary>The view line that holds the offset.</summary>
		ITextViewLine GetViewLine (int offset);
		/// <summary>A rectangle of the text area in the view's coordinates.</summary>
		Rect TransformFromTextArea (Rect bounds);
	}

	/// <summary>A line of text as the view lays it out.</summary>
	public partial interface ITextViewLine
	{
		/// <summary>The line's rectangle in the text area.</summary>
		Rect Bounds { get; }
	}

	/// <summary>The selection of a view: from its anchor (StartOffset) to the caret (EndOffset).</summary>
	public partial interface IEditorViewSelection
	{
		/// <summary>Setting it moves the caret there with no selection.</summary>
		int StartOffset { get; set; }
		/// <summary>Setting it moves the caret there, selecting from the anchor.</summary>
		int EndOffset { get; set; }
		/// <summary>Setting it moves the caret there with no selection.</summary>
		int CaretOffset { get; set; }
		TextPosition CaretPosition { get; }
		/// <summary>The lower offset of the selection.</summary>
		int FirstOffset { get; }
		int Length { get; }
		bool IsZeroLength { get; }
		/// <summary>Setting it selects the range (the caret at its end).</summary>
		TextRange TextRange { get; set; }
		void SelectAll ();
	}

	public interface IEditorViewScrollState
	{
		/// <summary>The horizontal scroll position in pixels.</summary>
		double HorizontalAmount { get; }
		/// <summary>The pixels by which the first visible line is scrolled past the top.</summary>
		double VerticalAmountOffset { get; }
	}

	public partial interface IEditorViewScroller
	{
		double HorizontalScrollMaximum { get; }
		void ScrollHorizontallyByPixels (double pixels);
		void ScrollVerticallyByPixels (double pixels);
		void ScrollVerticallyByLine (int lines);
		void ScrollByPixels (double horizontalPixels, double verticalPixels);
		/// <summary>Scrolls the least distance that shows the position, or with <paramref name="center"/> puts its line
		/// in the middle of the view when it is not shown.</summary>
		void ScrollIntoView (TextPosition position, bool center = false);
	}

	public class EditorViewSelectionEventArgs : EventArgs
	{
		public EditorViewSelectionEventArgs (IEditorView view) => View = view;

		public IEditorView View { get; }
	}

	/// <summary>Told of the text typed into the editor's views (an editor that implements it is told).</summary>
	public interface IEditorViewTextInputEventSink
	{
		void NotifyTextInput (IEditorView view, TextCompositionEventArgs e);
	}
}

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor.Primitives
{
	/// <summary>One view of an editor: the document's text in a TextBox.</summary>
	public partial class EditorView : ContentControl, IEditorView, IEditorViewScrollState, IEditorViewScroller, IEditorViewSelection
	{
		readonly QuaneniaSoftware.Windows.Controls.SyntaxEditor.SyntaxEditor _editor;
		readonly TextBox _textArea = new ()
		{
			BorderThickness = new Thickness (0),
			Background = null,
			AcceptsReturn = true,
			// Tab is the editor's InsertTabStopOrIndent command, which keeps to the document's tab settings.
			AcceptsTab = false,
			IsUndoEnabled = false,
			TextWrapping = TextWrapping.NoWrap,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			IsReadOnly = true
		};
		bool _updatingText;
		// The snapshot whose text the TextBox shows.
		ITextSnapshot _shownSnapshot;

		public EditorView (QuaneniaSoftware.Windows.Controls.SyntaxEditor.SyntaxEditor editor)
		{
			_editor = editor;
			Content = _textArea;
			Focusable = false;
			_textArea.TextChanged += (s, e) =>
			{
				if (_updatingText) return;
				// The document became read-only since it was shown: its text stays.
				if (Document.IsReadOnly) ShowDocument ();
				else ApplyTyping ();
			};
			_textArea.PreviewKeyDown += (s, e) => _textArea.IsReadOnly = Document.IsReadOnly;
			// Undo and redo (the TextBox's keys for them) are the document's.
			_textArea.CommandBindings.Add (new CommandBinding (ApplicationCommands.Undo, (s, e) => Document.UndoHistory.Undo (),
				(s, e) => e.CanExecute = !Document.IsReadOnly && Document.UndoHistory.CanUndo));
			_textArea.CommandBindings.Add (new CommandBinding (ApplicationCommands.Redo, (s, e) => Document.UndoHistory.Redo (),
				(s, e) => e.CanExecute = !Document.IsReadOnly && Document.UndoHistory.CanRedo));
			_textArea.SelectionChanged += (s, e) =>
			{
				if (!_updatingText) _editor.RaiseViewSelectionChanged (new EditorViewSelectionEventArgs (this));
			};
			_textArea.AddHandler (TextInputEvent, new TextCompositionEventHandler ((s, e) =>
				(_editor as IEditorViewTextInputEventSink)?.NotifyTextInput (this, e)), true);
		}

		ITextDocument Document => _editor.Document;
		internal TextBox TextArea => _textArea;

		/// <summary>What was typed (or pasted, cut …) in the TextBox becomes one change of the document: the part
		/// between the text the two have in common at the start and at the end.</summary>
		void ApplyTyping ()
		{
			string before = Document.CurrentSnapshot.Text, after = _textArea.Text;
			int prefix = 0, suffix = 0, shorter = Math.Min (before.Length, after.Length);
			while (prefix < shorter && before[prefix] == after[prefix]) prefix++;
			while (suffix < shorter - prefix && before[before.Length - 1 - suffix] == after[after.Length - 1 - suffix]) suffix++;
			// A change that the editor dropped leaves the document's text to be shown again.
			if (!Document.ReplaceText (TextChangeTypes.Typing, prefix, before.Length - prefix - suffix, after.Substring (prefix, after.Length - prefix - suffix)))
				ShowDocument ();
		}

		/// <summary>Shows the document's current text, keeping the selection where the text it was on went.</summary>
		internal void ShowDocument ()
		{
			_textArea.IsReadOnly = Document.IsReadOnly;
			var (shown, snapshot) = (_shownSnapshot, Document.CurrentSnapshot);
			_shownSnapshot = snapshot;
			if (_textArea.Text == snapshot.Text) return;

			int start = _textArea.SelectionStart, end = start + _textArea.SelectionLength;
			_updatingText = true;
			try
			{
				_textArea.Text = snapshot.Text;
				if (shown?.Document == snapshot.Document)
				{
					var range = new TextSnapshotRange (shown, start, end).TranslateTo (snapshot);
					_textArea.Select (range.StartOffset, range.Length);
				}
			}
			finally { _updatingText = false; }
			_editor.RaiseViewSelectionChanged (new EditorViewSelectionEventArgs (this));
		}

		/// <summary>Runs one of WPF's editing commands (caret moves, clipboard …) on the text area.</summary>
		internal void Run (RoutedCommand command)
		{
			if (command.CanExecute (null, _textArea)) command.Execute (null, _textArea);
		}

		public bool ReplaceSelectedText (ITextChangeType type, string text)
		{
			int first = FirstOffset;
			if (!Document.ReplaceText (type, first, Length, text)) return false;
			CaretOffset = first + (text?.Length ?? 0);
			return true;
		}

		public double LineHeight => FontSize * FontFamily.LineSpacing;

		public IEditorViewScrollState ScrollState => this;
		public IEditorViewScroller Scroller => this;
		public IEditorViewSelection Selection => this;
		public double DefaultCharacterWidth => FontSize * 0.6;
		public double DefaultLineHeight => LineHeight;
		public QuaneniaSoftware.Windows.Controls.SyntaxEditor.SyntaxEditor SyntaxEditor => _editor;
		public ITextSnapshot CurrentSnapshot => Document.CurrentSnapshot;
		public FrameworkElement VisualElement => _textArea;
		public string SelectedText => _textArea.SelectedText;

		public ITextViewLine GetViewLine (int offset)
		{
			var line = CurrentSnapshot.OffsetToPosition (offset).Line;
			var rect = _textArea.GetRectFromCharacterIndex (CurrentSnapshot.Lines[line].StartOffset);
			// Before the TextBox is laid out, lines are counted from the top at the default height.
			double top = rect.IsEmpty ? line * LineHeight - _textArea.VerticalOffset : rect.Top;
			return new ViewLine (this, line, new Rect (0, top, Math.Max (0, _textArea.ViewportWidth), rect.IsEmpty ? LineHeight : rect.Height));
		}

		sealed partial record ViewLine (EditorView Owner, int LineIndex, Rect Bounds) : ITextViewLine;

		public Rect TransformFromTextArea (Rect bounds)
			=> _textArea.IsDescendantOf (this) && PresentationSource.FromVisual (this) != null ? _textArea.TransformToAncestor (this).TransformBounds (bounds) : bounds;

		// Selection: the TextBox's, whose caret is at the selection's end.

		int IEditorViewSelection.StartOffset
		{
			get => _textArea.CaretIndex == FirstOffset && _textArea.SelectionLength > 0 ? FirstOffset + _textArea.SelectionLength : FirstOffset;
			set => CaretOffset = value;
		}

		int IEditorViewSelection.EndOffset
		{
			get => _textArea.CaretIndex;
			set
			{
				int anchor = Selection.StartOffset, caret = Math.Clamp (value, 0, _textArea.Text.Length);
				_textArea.Select (Math.Min (anchor, caret), Math.Abs (caret - anchor));
			}
		}

		public int CaretOffset
		{
			get => _textArea.CaretIndex;
			set => _textArea.Select (Math.Clamp (value, 0, _textArea.Text.Length), 0);
		}

		TextPosition IEditorViewSelection.CaretPosition => CurrentSnapshot.OffsetToPosition (CaretOffset);
		public int FirstOffset => _textArea.SelectionStart;
		public int Length => _textArea.SelectionLength;
		bool IEditorViewSelection.IsZeroLength => Length == 0;
		TextRange IEditorViewSelection.TextRange
		{
			get => new (FirstOffset, FirstOffset + Length);
			set => _textArea.Select (Math.Clamp (value.StartOffset, 0, _textArea.Text.Length), Math.Clamp (value.Length, 0, _textArea.Text.Length - Math.Clamp (value.StartOffset, 0, _textArea.Text.Length)));
		}

		public void SelectAll ()
		{
			_textArea.SelectAll ();
			if (_editor.ScrollToCaretOnSelectAll) ScrollIntoView (CurrentSnapshot.OffsetToPosition (CaretOffset));
		}

		// Scrolling: the TextBox's own scroll viewer.

		double IEditorViewScrollState.HorizontalAmount => _textArea.HorizontalOffset;
		double IEditorViewScrollState.VerticalAmountOffset => LineHeight > 0 ? _textArea.VerticalOffset % LineHeight : 0;
		double IEditorViewScroller.HorizontalScrollMaximum => Math.Max (0, _textArea.ExtentWidth - _textArea.ViewportWidth);

		public void ScrollByPixels (double horizontalPixels, double verticalPixels)
		{
			_textArea.ScrollToHorizontalOffset (_textArea.HorizontalOffset + horizontalPixels);
			_textArea.ScrollToVerticalOffset (_textArea.VerticalOffset + verticalPixels);
		}

		void IEditorViewScroller.ScrollHorizontallyByPixels (double pixels) => ScrollByPixels (pixels, 0);
		void IEditorViewScroller.ScrollVerticallyByPixels (double pixels) => ScrollByPixels (0, pixels);
		void IEditorViewScroller.ScrollVerticallyByLine (int lines) => ScrollByPixels (0, lines * LineHeight);

		public void ScrollIntoView (TextPosition position, bool center = false)
		{
			int line = Math.Clamp (position.Line, 0, CurrentSnapshot.Lines.Count - 1);
			double top = line * LineHeight, viewport = _textArea.ViewportHeight;
			if (top >= _textArea.VerticalOffset && top + LineHeight <= _textArea.VerticalOffset + viewport) return;
			if (center)
				_textArea.ScrollToVerticalOffset (Math.Max (0, top - (viewport - LineHeight) / 2));
			else
				_textArea.ScrollToLine (line);
		}
	}
}
