using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Finds and replaces text in an editor view: the match is selected and scrolled into view. Holds the view's incremental search.
	/// </summary>
	public class EditorViewFindReplace {

		private EditorView view;
		private IncrementalSearchHandler incrementalSearch;
		private int searchStartOffset = -1;

		internal EditorViewFindReplace(EditorView view) {
			this.view = view;
			this.incrementalSearch = new IncrementalSearchHandler(this);
		}

		/// <summary>
		/// Gets the incremental search of the view (Ctrl+I, Ctrl+Shift+I).
		/// </summary>
		public IncrementalSearchHandler IncrementalSearch {
			get { return this.incrementalSearch; }
		}

		internal EditorView View {
			get { return this.view; }
		}

		/// <summary>
		/// Makes the next search start at the caret.
		/// </summary>
		public void ResetSearchStartOffset() {
			this.searchStartOffset = -1;
		}

		/// <summary>
		/// Finds the next match after the selection (before it when <paramref name="searchUp"/>), wrapping at the document end,
		/// and selects it.
		/// </summary>
		/// <returns>Whether a match was found.</returns>
		public bool FindNext(string findText, bool matchCase, bool searchUp, bool useRegularExpressions) {
			Document document = this.view.SyntaxEditor.Document;
			TextRange selection = this.view.Selection.TextRange.NormalizedTextRange;
			int startOffset = (searchUp ? selection.StartOffset - 1 : selection.EndOffset);
			if (this.searchStartOffset < 0)
				this.searchStartOffset = selection.StartOffset;
			TextRange match = document.FindReplace.FindNext(findText, Math.Max(0, startOffset), matchCase, searchUp, useRegularExpressions);
			if (match.IsDeleted)
				match = document.FindReplace.FindNext(findText, (searchUp ? document.Length : 0), matchCase, searchUp, useRegularExpressions);
			if (match.IsDeleted)
				return false;
			this.view.Selection.SelectRange(match);
			return true;
		}

		/// <summary>
		/// Replaces the selected match, if the selection is one, then finds the next match.
		/// </summary>
		public bool Replace(string findText, string replaceText, bool matchCase, bool useRegularExpressions) {
			Document document = this.view.SyntaxEditor.Document;
			TextRange selection = this.view.Selection.TextRange.NormalizedTextRange;
			TextRange match = document.FindReplace.FindNext(findText, selection.StartOffset, matchCase, false, useRegularExpressions);
			if ((!match.IsDeleted) && (match == selection)) {
				document.ReplaceText(DocumentModificationType.Typing, selection.StartOffset, selection.Length, replaceText);
				this.view.Selection.SelectRange(selection.StartOffset + replaceText.Length, 0);
			}
			return this.FindNext(findText, matchCase, false, useRegularExpressions);
		}

		/// <summary>
		/// Replaces all matches in the document; returns how many.
		/// </summary>
		public int ReplaceAll(string findText, string replaceText, bool matchCase, bool useRegularExpressions) {
			return this.view.SyntaxEditor.Document.FindReplace.ReplaceAll(findText, replaceText, matchCase, useRegularExpressions);
		}

		/// <summary>
		/// An incremental search: while active, typed characters extend the text searched for and the next match is selected
		/// as it is typed; Backspace shortens it; Escape, Enter or any other command ends it.
		/// </summary>
		public class IncrementalSearchHandler : ISyntaxEditorEditModeHandler {

			private EditorViewFindReplace findReplace;
			private bool active;
			private bool searchUp;
			private string findText = String.Empty;
			private int startOffset;

			internal IncrementalSearchHandler(EditorViewFindReplace findReplace) {
				this.findReplace = findReplace;
			}

			public bool Active {
				get { return this.active; }
			}

			public bool SearchUp {
				get { return this.searchUp; }
			}

			public string FindText {
				get { return this.findText; }
			}

			/// <summary>
			/// Starts the search, or finds the next match when it is already active.
			/// </summary>
			public void PerformSearch(bool searchUp) {
				EditorView view = this.findReplace.view;
				if (!this.active) {
					this.active = true;
					this.searchUp = searchUp;
					this.findText = String.Empty;
					this.startOffset = view.Selection.TextRange.NormalizedTextRange.StartOffset;
					view.SyntaxEditor.EditModeHandlerAdd(this);
					this.Raise(true);
					return;
				}
				this.searchUp = searchUp;
				TextRange selection = view.Selection.TextRange.NormalizedTextRange;
				this.startOffset = (searchUp ? Math.Max(0, selection.StartOffset - 1) : selection.StartOffset + 1);
				this.Search();
			}

			/// <summary>
			/// Ends the search; the selection stays.
			/// </summary>
			public void Deactivate() {
				if (!this.active)
					return;
				this.active = false;
				this.findReplace.view.SyntaxEditor.EditModeHandlerRemove(this);
				this.findReplace.view.SyntaxEditor.Cursor = null;
			}

			private void Search() {
				EditorView view = this.findReplace.view;
				bool found = true;
				if (this.findText.Length > 0) {
					Document document = view.SyntaxEditor.Document;
					TextRange match = document.FindReplace.FindNext(this.findText, Math.Min(document.Length, this.startOffset), false, this.searchUp, false);
					found = !match.IsDeleted;
					if (found)
						view.Selection.SelectRange(match);
				}
				this.Raise(found);
			}

			private void Raise(bool found) {
				this.findReplace.view.SyntaxEditor.OnIncrementalSearch(new IncrementalSearchEventArgs(this.findText, this.searchUp, found));
			}

			void ISyntaxEditorEditModeHandler.OnKeyTyping(KeyTypingEventArgs e) {
				if (!this.active)
					return;
				Keys keyCode = e.KeyData & Keys.KeyCode;
				if ((e.Command is QuaneniaSoftware.SyntaxEditor.Commands.IncrementalSearchCommand) || (e.Command is QuaneniaSoftware.SyntaxEditor.Commands.ReverseIncrementalSearchCommand))
					return;
				if ((e.KeyData == Keys.None) && (e.KeyChar >= ' ')) {
					this.findText += e.KeyChar;
					this.startOffset = this.findReplace.view.Selection.TextRange.NormalizedTextRange.StartOffset;
					this.Search();
					e.Cancel = true;
					return;
				}
				if (keyCode == Keys.Back) {
					if (this.findText.Length > 0)
						this.findText = this.findText.Substring(0, this.findText.Length - 1);
					this.Search();
					e.Cancel = true;
					return;
				}
				if ((keyCode == Keys.Escape) || (keyCode == Keys.Enter))
					e.Cancel = true;
				this.Deactivate();
			}

			bool ISyntaxEditorEditModeHandler.OnEditorViewMouseHover(EditorViewMouseEventArgs e) {
				return false;
			}

			void ISyntaxEditorEditModeHandler.OnLostFocus(EventArgs e) {
				this.Deactivate();
			}

			bool ISyntaxEditorEditModeHandler.OnMouseDown(MouseEventArgs e) {
				this.Deactivate();
				return false;
			}

			bool ISyntaxEditorEditModeHandler.OnMouseWheel(MouseEventArgs e) {
				return false;
			}

			void ISyntaxEditorEditModeHandler.OnSelectedViewChanged(EventArgs e) {
				this.Deactivate();
			}

			void ISyntaxEditorEditModeHandler.OnSelectionChanged(SelectionEventArgs e) {}

			void ISyntaxEditorEditModeHandler.OnTextChanging(DocumentModificationEventArgs e) {}

			void ISyntaxEditorEditModeHandler.ParentFormDeactivate() {
				this.Deactivate();
			}

			bool ISyntaxEditorEditModeHandler.RequiresParentFormDeactivateNotification {
				get { return false; }
			}

		}

	}

}
