/*
 * Shows the deleted text of one diff header as a read-only, themed rich-text box inside the editor
 * view, and lets the keyboard act on it as if the main editor had focus. The constructor builds
 * the box, fills it through PopulateContent and wires input handlers. Up, Down, PageUp and
 * PageDown hand the caret back to the editor just before or after the change. Accept, revert,
 * auto-advance and navigation gestures go to the diff header tag's UI or to its changes panel.
 * UpdateTextMargin keeps the text lined up with the editor's horizontal scroll.
 */
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows;
using LINQPad.Controls;
using LINQPad.UI.EditorTagging;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
using QuaneniaSoftware.Windows.Themes;
using Key = System.Windows.Input.Key;
using System.Windows.Controls;
using Control = System.Windows.Controls.Control;

namespace LINQPad.UI.EditorTagging;

// Represents the removed text in the change
class DeletedTextElement : Border {
	public readonly IEditorView View;
	public readonly DiffHeaderTag DiffHeaderTag;
	RichTextBox txtDeleted;

	public DeletedTextElement (ITextViewLine viewLine, DiffHeaderTag diffHeaderTag) {
		View = (IEditorView) viewLine.View;
		this.DiffHeaderTag = diffHeaderTag;

		// The very wide page width keeps long deleted lines from wrapping, and the editor's
		// default line height keeps these rows the same height as the editor's own lines.
		this.AddChildren (txtDeleted = new RichTextBox {
				Document = new FlowDocument { LineHeight = View.DefaultLineHeight, PageWidth = 10000, PagePadding = new Thickness (0) },
				VerticalAlignment = VerticalAlignment.Top,
				BorderThickness = new (),
				FontFamily = ThemerX.FixedFontFamily,
				Padding = new Thickness (1, 0, 0, 0),
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto
			}.BindToTheme (Control.ForegroundProperty, "WindowTextBrush")
			 .BindToTheme (Control.BackgroundProperty, "LinesDeletedBrush"));
		PopulateContent();
		ThemeProperties.SetUseBackgroundStates(txtDeleted, false);

		// To not allow keyboard to edit it
		txtDeleted.PreviewTextInput += (s, e) => e.Handled = true;
		
		// But handle keyboard the same as the main editor 
		txtDeleted.PreviewKeyDown += (s, e) => {
			// Move with an arrow to the next/previous line
			if (KeyboardManager.Modifiers == ModifierKeys.None)
				switch (e.Key) {
					// Down moves the caret to the start of the line where the change's full range
					// ends in the current snapshot, clamped to the last line: if the range ends on
					// line index 12 of a 10-line document, the caret goes to index 9.
					case Key.Next or Key.Down:
						e.Handled = true;
						int ln = DiffHeaderTag.FullRange.Translate (View.CurrentSnapshot)
							.EndLine.Index;
						ln = Math.Min (View.SyntaxEditor.Document.CurrentSnapshot.Lines.Count - 1, ln);
						View.Selection.CaretOffset = View.SyntaxEditor.Document.CurrentSnapshot.Lines[ln].StartOffset;
						View.SyntaxEditor.Focus();
						return;

					case Key.Prior or Key.Up:
						e.Handled = true;
						int ld = DiffHeaderTag.FullRange.Translate (View.CurrentSnapshot)
							.StartLine.Index - 1;
						if (ld < 0)
							return;
						View.Selection.CaretOffset = View.SyntaxEditor.Document.CurrentSnapshot.Lines[ld].StartOffset;
						View.SyntaxEditor.Focus();
						return;
				}

			// Accept/revert gestures
			if (DiffHeaderTag.AcceptGesture.Matches (null, e)) {
				// Gestures are checked in order and only the first match runs; Up, Down, PageUp
				// and PageDown without modifiers never get here because their cases return above.
				e.Handled = true;
				DiffHeaderTag.CurrentUI.Accept (DiffHeaderTag);
			}
			else if (DiffHeaderTag.RevertGesture.Matches (null, e)) {
				e.Handled = true;
				DiffHeaderTag.CurrentUI.Revert (DiffHeaderTag);
			}
			else if (DiffHeaderTag.AutoMoveNextGesture.Matches (null, e)) {
				e.Handled = true;
				// The flag is static on DiffHeaderElement, so toggling it here affects every diff
				// header at once.
				DiffHeaderElement.AutoAdvanceToText = !DiffHeaderElement.AutoAdvanceToText;
			}
			else if (ChangesPanelBase.AcceptAllGesture.Matches (null, e)) {
				e.Handled = true;
				diffHeaderTag.ChangesPanel.AcceptAll();
			}
			else if (ChangesPanelBase.RevertAllGesture.Matches (null, e)) {
				e.Handled = true;
				diffHeaderTag.ChangesPanel.RevertAll();

			}
			else if (ChangesPanelBase.PreviousChangeGesture.Matches (null, e)) {
				e.Handled = true;
				diffHeaderTag.ChangesPanel.GoToPrevious();

			}
			else if (ChangesPanelBase.NextChangeGesture.Matches (null, e)) {
				e.Handled = true;
				diffHeaderTag.ChangesPanel.GoToNext();

			}
			
			// If any other kbd shortcuts to an editor command, pass focus back to the editor. A bit of a hack to let this all work
			else if ((KeyboardManager.Modifiers == ModifierKeys.Control
			          && e.Key is Key.End or Key.Home)
			         || (KeyboardManager.Modifiers == ModifierKeys.Windows && e.Key is Key.Up or Key.Down)
			         || (KeyboardManager.Modifiers == AllCommands.Primary && e.Key is Key.Y or Key.Z)
			         || (KeyboardManager.Modifiers == AllCommands.Secondary && e.Key is Key.Z)) {
				// Unlike the gesture branches, this one leaves the key unhandled and only moves
				// focus to the main editor.
				View.SyntaxEditor.Focus();
			}
		};

		// Any edit that gets past the PreviewTextInput block, such as Delete or a paste, is undone
		// by rebuilding the content from the tag.
		txtDeleted.TextChanged += (s, e) => PopulateContent();

		UpdateTextMargin();
	}

	/// <summary>
	/// Focuses the deleted-text box, then yields to the dispatcher and focuses it again; being
	/// async void, callers cannot await it.
	/// </summary>
	public async void Activate() {
		txtDeleted.Focus();
		await DispatcherExtensions.YieldBackground();
		
		// Catch the case where it wasn't focusable the first time
		txtDeleted.Focus();
	}

	/// <summary>
	/// Applies a margin of minus the editor's horizontal scroll minus 5, so a scroll of 40 gives
	/// -45 and the deleted text moves sideways with the editor.
	/// </summary>
	public void UpdateTextMargin() => txtDeleted?.SetMargin (-View.ScrollState.HorizontalAmount - 5);

	/// <summary>
	/// Set while the document is being rebuilt, so a TextChanged raised by the rebuild does not
	/// start another one.
	/// </summary>
	bool _populating;

	void PopulateContent() {
		if (_populating)
			return;
		_populating = true;

		// Clearing first makes each call replace the content rather than append to it; the single
		// paragraph holds the tag's deleted text without its final character, with tabs turned
		// into spaces.
		txtDeleted.Document.Blocks.Clear();
		txtDeleted.Document.AddChildren (
			new Paragraph {
				Padding = new Thickness (0),
				Margin = new Thickness (0),
				Inlines = { new Run (ChangesPanelBase.ConvertTabsToSpace (DiffHeaderTag.DeletedText[..^1])) }
			});

		_populating = false;
	}
}
