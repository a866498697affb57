using System;
using System.Collections;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using QuaneniaSoftware.SyntaxEditor.Commands;
using QuaneniaSoftware.Drawing;
using QuaneniaSoftware.Win32;
using Range = QuaneniaSoftware.Drawing.Range;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Provides a view into a source code document.
	/// </summary>
	/// <remarks>The <b>EditorView</b> is the main &quot;working&quot; area of an editor that actually displays source code from a <see cref="Document"/>.</remarks>
	public partial class EditorView : QuaneniaSoftware.WinUICore.UIElement {
		private const int DT_DRAW = 2088;
		private const int DT_DRAW_RTL = DT_DRAW | NativeMethods.DT_RTLREADING;

		private const int DragScrollTimerId = 4;
		private const int PanScrollInterval = 75;
		private const int SelectionScrollInterval = 50;
		private const int DragDropDelay = 500;

		private bool							blockScrollBarArrange;
		private BracketHighlighting				bracketHighlighting;
		private Rectangle						clientAreaBounds;
		private int								firstVisibleDisplayLineIndex;
		private int								firstVisibleX;
		private int								firstVisibleY;
		private DateTime						lastMouseDownDateTime = DateTime.Now;
		private DisplayLineCollection			displayLines;
		private EditorViewFindReplace			findReplace;
		private bool							hasFocus;
		private Rectangle						indicatorMarginBounds;
		private bool							isDropSite;
		private bool							isPanning;
		private bool							isPrintView;
		private bool							isScrolling;
		private Point							lastMouseDownLocation;
		private Rectangle						lineNumberMarginBounds;
		private int								lineNumberMarginMeasuredWidth;
		private int								mouseDownRepetitions;
		private IToken							mouseOverToken;
		private Rectangle						panningIndicatorBounds;
		private MarkupLabelPopup				scrollHintPopup;
		private ScrollBarType					scrollBarType = ScrollBarType.ForcedBoth;
		private bool							scrollToCaretOnSelectionChange = true;
		private Selection						selection;
		private bool							selectionAnchorInTextArea;
		private int								selectionStartDisplayLineIndex;
		private Rectangle						selectionMarginBounds;
		private SelectionState					selectionState;
		private bool							showHorizontalScrollBar = true;
		private bool							showVerticalScrollBar = true;
		private SyntaxEditor					syntaxEditor;
		private object							tag;
		private Rectangle						textAreaBounds;
		private byte							topLineOffset;
		private Rectangle 						userMarginBounds;
		private EditorViewLocation				viewLocation;
		private int 							visibleColumnCount;
		private int								visibleDisplayLineCount;
		private TextRange						visiblePrintTextRange;
		private int 							wordSelectionAnchorOffset;
		private Rectangle						wordWrapMarginBounds;

		private WinUICore.ScrollBar				horizontalScrollBar;
		private EditorViewSplitButton			horizontalSplitButton;
		private EditorViewScrollBarBlock		scrollBarBlock;
		private WinUICore.ScrollBar				verticalScrollBar;
		private EditorViewSplitButton			verticalSplitButton;

		/// <summary>
		/// Specifies the mouse selection state of the view.
		/// </summary>
		private enum SelectionState {
			None				= 0,
			SelectingContinuousStreamCharacters,
			SelectingContinuousStreamWords,
			SelectingBlockCharacters,
			SelectingBlockWords,
			DragDropReady,
			Panning,
		}

		/// <summary>
		/// Initializes a new instance of the <b>EditorView</b> class.
		/// </summary>
		internal EditorView(SyntaxEditor syntaxEditor, EditorViewLocation viewLocation) : this(syntaxEditor, viewLocation, false, new TextRange(0, int.MaxValue)) {}

		/// <summary>
		/// Initializes a new instance of the <b>EditorView</b> class.
		/// </summary>
		internal EditorView(SyntaxEditor syntaxEditor, EditorViewLocation viewLocation, bool isPrintView, TextRange visiblePrintTextRange) {
			this.syntaxEditor = syntaxEditor;
			this.viewLocation = viewLocation;
			this.isPrintView = isPrintView;
			this.visiblePrintTextRange = visiblePrintTextRange;

			// Create split buttons
			horizontalSplitButton = new EditorViewSplitButton(Orientation.Horizontal);
			((ComponentModel.ILogicalTreeNode)this).Children.Add(horizontalSplitButton);
			verticalSplitButton = new EditorViewSplitButton(Orientation.Vertical);
			((ComponentModel.ILogicalTreeNode)this).Children.Add(verticalSplitButton);

			// Create and arrange scroll bar block
			scrollBarBlock = new EditorViewScrollBarBlock();
			((ComponentModel.ILogicalTreeNode)this).Children.Add(scrollBarBlock);

			// Create and arrange bottom button links
			foreach (EditorViewButtonCommand command in syntaxEditor.ScrollBarBottomButtons) ((ComponentModel.ILogicalTreeNode)this).Children.Add(new EditorViewButtonLink(command, Sides.Bottom));

			// Create and arrange left button links
			foreach (EditorViewButtonCommand command in syntaxEditor.ScrollBarLeftButtons) ((ComponentModel.ILogicalTreeNode)this).Children.Add(new EditorViewButtonLink(command, Sides.Left));

			// Create and arrange right button links
			foreach (EditorViewButtonCommand command in syntaxEditor.ScrollBarRightButtons) ((ComponentModel.ILogicalTreeNode)this).Children.Add(new EditorViewButtonLink(command, Sides.Right));

			// Create and arrange top button links
			foreach (EditorViewButtonCommand command in syntaxEditor.ScrollBarTopButtons) ((ComponentModel.ILogicalTreeNode)this).Children.Add(new EditorViewButtonLink(command, Sides.Top));

			// Handle print-view button link visibility
			if (isPrintView)
				foreach (WinUICore.IUIElement uiElement in ((ComponentModel.ILogicalTreeNode)this).Children)
					if (uiElement is EditorViewButtonLink)
						((EditorViewButtonLink)uiElement).Visible = false;

			bracketHighlighting = new BracketHighlighting(this);
			findReplace = new EditorViewFindReplace(this);
			selection = new Selection(this);
			selection.SelectionChanged += new SelectionEventHandler(selection_SelectionChanged);

			if (isPrintView) {
				horizontalSplitButton.Visibility = QuaneniaSoftware.WinUICore.Visibility.Collapsed;
				verticalSplitButton.Visibility = QuaneniaSoftware.WinUICore.Visibility.Collapsed;
				scrollBarBlock.Visibility = QuaneniaSoftware.WinUICore.Visibility.Collapsed;
			}
			else {
				// Configure scroll bars
				horizontalScrollBar = syntaxEditor.GetScrollBar(viewLocation, Orientation.Horizontal);
				verticalScrollBar = syntaxEditor.GetScrollBar(viewLocation, Orientation.Vertical);
				syntaxEditor.Caret.Paint += new EventHandler(caret_Paint);
				horizontalScrollBar.MouseDown += new MouseEventHandler(scrollBar_MouseDown);
				horizontalScrollBar.ValueChanged += new EventHandler(hScrollBar_ValueChanged);
				verticalScrollBar.MouseDown += new MouseEventHandler(scrollBar_MouseDown);
				verticalScrollBar.ThumbScrolled += new EventHandler(vScrollBar_ThumbScrolled);
				verticalScrollBar.ThumbScrolling += new EventHandler(vScrollBar_ThumbScrolling);
				verticalScrollBar.ValueChanged += new EventHandler(vScrollBar_ValueChanged);
			}
		}

		private int SplitButtonWidth { get { return syntaxEditor.SplitButtonWidth; } }

		/// <summary>
		/// Occurs when the caret is painted.
		/// </summary>
		private void caret_Paint(object sender, EventArgs e) {
			// The caret is repainted only in a view that has focus, is a drop target or is the
			// selected view.
			if (!hasFocus && !isDropSite && (syntaxEditor != null) && (syntaxEditor.SelectedView != this) && (syntaxEditor.Caret.Visible))
				return;

			if (syntaxEditor != null) {
				Rectangle bounds = Rectangle.Intersect(this.textAreaBounds, syntaxEditor.Caret.Bounds);
				if ((bounds.Width > 0) && (bounds.Height > 0)) InvalidateCore(bounds);
			}
		}

		/// <summary>
		/// Occurs when the horizontal scroll bar value changes.
		/// </summary>
		private void hScrollBar_ValueChanged(object sender, EventArgs e) {
			if (syntaxEditor.IntelliPrompt.QuickInfo.Visible)
				syntaxEditor.IntelliPrompt.QuickInfo.Hide();
			ScrollHScrollBarTo(horizontalScrollBar.Value);
			syntaxEditor.RaiseViewHorizontalScrollEvent(new EditorViewEventArgs(this));
		}

		/// <summary>
		/// Occurs when a scroll bar is mouse-downed.
		/// </summary>
		private void scrollBar_MouseDown(object sender, MouseEventArgs e) {
			if (!hasFocus) {
				// Clicking a scroll bar moves focus into this view even though the click is not on
				// the text.
				if (!syntaxEditor.Focused) syntaxEditor.Focus();
				Focus();
			}
		}

		/// <summary>
		/// Occurs when the selection changes.
		/// </summary>
		private void selection_SelectionChanged(object sender, SelectionEventArgs e) {
			if ((syntaxEditor.IntelliPrompt != null) && (syntaxEditor.IntelliPrompt.QuickInfo != null)) syntaxEditor.IntelliPrompt.QuickInfo.ContextKey = null;

			if (syntaxEditor.BracketHighlightingVisible)
				bracketHighlighting.UpdateHighlightsFromSelection();
			else
				bracketHighlighting.ClearHighlights();

			Invalidate(e.RepaintEditPositionRange);

			if (syntaxEditor.SelectedView == this) {
				// The caret is suspended and the control updated before scrolling. This way the
				// scroll does not move a half-drawn caret.
				if (syntaxEditor.Caret != null) syntaxEditor.Caret.Suspend(false);
				syntaxEditor.Update();

				if (scrollToCaretOnSelectionChange)
					ScrollToCaret();
				if (syntaxEditor.Caret != null) syntaxEditor.Caret.Resume();
			}

			// When events are suspended, the repaint and scroll still happen here, but the public
			// event is not raised.
			if (!selection.EventsSuspended)
				syntaxEditor.RaiseSelectionChangedEvent(e);
		}

		/// <summary>
		/// Occurs after the vertical scroll bar has scrolled.
		/// </summary>
		private void vScrollBar_ThumbScrolled(object sender, EventArgs e) {
			if (scrollHintPopup == null) return;

			scrollHintPopup.Hide();
			scrollHintPopup.Dispose();
			scrollHintPopup = null;
		}

		/// <summary>
		/// Occurs while the vertical scroll bar is scrolling.
		/// </summary>
		private void vScrollBar_ThumbScrolling(object sender, EventArgs e) {
			// Clear current scroll hint popup
			if (scrollHintPopup != null) {
				scrollHintPopup.Hide();
				scrollHintPopup.Dispose();
				scrollHintPopup = null;
			}
			if (!syntaxEditor.VerticalScrollBarHintEnabled) return;

			// Create new scroll hint popup
			scrollHintPopup = new MarkupLabelPopup(syntaxEditor.IntelliPrompt);

			// Size the popup for the largest line number, then show the current one
			Rectangle mySyntaxEditorBounds = syntaxEditor.RectangleToScreen(verticalScrollBar.Bounds);
			scrollHintPopup.MaxWidth = Screen.FromRectangle(mySyntaxEditorBounds).WorkingArea.Width;
			// The popup is first sized for the largest line number, so it does not change width
			// while the thumb moves.
			scrollHintPopup.MarkupText = string.Format(syntaxEditor.VerticalScrollBarHintDefaultText, syntaxEditor.Document.Lines.Count, syntaxEditor.Document.Lines.Count);
			scrollHintPopup.ResizePopup();
			scrollHintPopup.MarkupText = string.Format(syntaxEditor.VerticalScrollBarHintDefaultText, syntaxEditor.Document.Lines.IndexOf(displayLines[this.FirstVisibleDisplayLineIndex].StartOffset) + 1, syntaxEditor.Document.Lines.Count);
			// The popup is placed just left of the vertical bar, at its vertical middle.
			scrollHintPopup.Location = new Point(mySyntaxEditorBounds.Left - scrollHintPopup.Width - 1, mySyntaxEditorBounds.Top + mySyntaxEditorBounds.Height / 2);

			// Display scroll hint
			scrollHintPopup.ShowPopup(syntaxEditor, false);
		}

		/// <summary>
		/// Occurs when the vertical scroll bar value changes.
		/// </summary>
		private void vScrollBar_ValueChanged(object sender, EventArgs e) {
			if (syntaxEditor.IntelliPrompt.QuickInfo.Visible)
				syntaxEditor.IntelliPrompt.QuickInfo.Hide();
			ScrollVScrollBarTo(verticalScrollBar.Value);

			if (scrollHintPopup != null) scrollHintPopup.MarkupText = string.Format(syntaxEditor.VerticalScrollBarHintDefaultText, syntaxEditor.Document.Lines.IndexOf(displayLines[this.FirstVisibleDisplayLineIndex].StartOffset) + 1, syntaxEditor.Document.Lines.Count);

			syntaxEditor.RaiseViewVerticalScrollEvent(new EditorViewEventArgs(this));
		}

		/// <summary>
		/// Replaces selected text.
		/// </summary>
		/// <param name="type">The type of document modification being done.</param>
		/// <param name="text">The text to replace the selection with.</param>
		/// <param name="options">A bit mask combination of one or more <see cref="DocumentModificationOptions"/> values.</param>
		/// <param name="blockEditRangeAdjustFunc">A function used to adjust the selection range during a block edit.</param>
		/// <returns><b>True</b> if successful; otherwise <b>false</b>.</returns>
		/// <remarks>This function will raise the smart indent event, if appropriate, to obtain smart indentation information.</remarks>
		private bool BasicReplaceSelectedText(DocumentModificationType type, string text, DocumentModificationOptions options, Func<int, Range, Range> blockEditRangeAdjustFunc) {

			if ((type == DocumentModificationType.Enter) && (!syntaxEditor.AcceptsReturn)) {
				return false;
			}

			// Determine the insertion and target editing modes
			SelectionModes insertionMode = (selection.IsZeroLength) ? SelectionModes.None : (((selection.Mode == SelectionModes.Block) && (selection.EditPositionRange.Lines > 1)) ? SelectionModes.Block : SelectionModes.ContinuousStream);
			// Null or empty text means a pure deletion. The IsBlock option switches the inserted
			// text to block mode.
			SelectionModes targetMode = ((text == null) || (text.Length == 0)) ? SelectionModes.None : ((options & DocumentModificationOptions.IsBlock) == DocumentModificationOptions.IsBlock) ? SelectionModes.Block : SelectionModes.ContinuousStream;
			bool isBlockSelection = (insertionMode == SelectionModes.Block) || (targetMode == SelectionModes.Block);

			// Normalize line terminators
			if ((text != null) && (text.IndexOf('\r') != -1)) text = text.Replace("\r\n", "\n").Replace('\r', '\n');

			// Quit if there is nothing to delete or insert
			if ((insertionMode == SelectionModes.None) && (targetMode == SelectionModes.None)) return false;

			string 	autoIndent		= string.Empty;
			bool	doAutoIndent	= false;
			int 	autoLength		= 0;
			// Block edits and smart-indented Enter perform several document modifications.
			// Grouping them lets a single undo reverse all of them.
			bool	groupActions	= (isBlockSelection || ((type == DocumentModificationType.Enter) && (syntaxEditor.IndentType == IndentType.Smart)));

			// The finally block must undo exactly what was started here: it ends the undo group,
			// resumes parsing and resumes selection events, even on the early "return false"
			// paths.
			try {
				selection.SuspendEvents();
				if (isBlockSelection) syntaxEditor.Document.SuspendParsing();
				if (groupActions) syntaxEditor.Document.UndoRedo.StartGroup(type);

				EditPosition firstEditPosition;
				EditPosition lastEditPosition;

				if (insertionMode == SelectionModes.Block) {	// Deleting/Overwriting block

					firstEditPosition	= selection.FirstEditPosition;
					lastEditPosition	= EditPosition.Empty;
					int lineIndex		= selection.FirstEditPosition.Line;
					bool canApplyToBlockEdit = false;

					if (targetMode == SelectionModes.ContinuousStream) {
						// Single-line text may be typed on each line of the block
						canApplyToBlockEdit = (((options & DocumentModificationOptions.CanApplyToBlockEdit) == DocumentModificationOptions.CanApplyToBlockEdit) &&
							(targetMode == SelectionModes.ContinuousStream) && (text.IndexOf('\n') == -1));

						if (!canApplyToBlockEdit) {
							// Get the block selection ranges
							Range[] ranges = selection.GetBlockSelectionRanges(null, (options & DocumentModificationOptions.CheckReadOnly) == DocumentModificationOptions.CheckReadOnly, false, 1);
							if (ranges == null) return false;

							// Delete each portion of the selection
							for (int i = ranges.Length - 1; i >= 0; i--) {
								selection.SelectRange(new EditPosition(lineIndex + i, ranges[i].Min), new EditPosition(lineIndex + i, ranges[i].Max));
								if (selection.Length > 0) syntaxEditor.Document.DeleteText(type, selection.TextRange.StartOffset, selection.Length, options & ~DocumentModificationOptions.CheckReadOnly, new WeakReference(this));
								if (lastEditPosition.IsEmpty) lastEditPosition = selection.EndEditPosition;
							}
						}
					}

					if ((targetMode != SelectionModes.ContinuousStream) || (canApplyToBlockEdit)) {
						// Get the block selection ranges
						string[] lines = text.Split('\n');
						Range[] ranges = selection.GetBlockSelectionRanges(null, (options & DocumentModificationOptions.CheckReadOnly) == DocumentModificationOptions.CheckReadOnly, false, lines.Length);
						if (ranges == null) return false;

						// Repeat the text on each line of the block
						if (canApplyToBlockEdit) {
							lines = new string[ranges.Length];
							for (int i = 0; i < lines.Length; i++) lines[i] = text;
						}

						// Replace each portion of the selection
						for (int i = ranges.Length - 1; i >= 0; i--) {
							Range lineRange = ranges[i];
							if (blockEditRangeAdjustFunc != null)
								lineRange = blockEditRangeAdjustFunc(lineIndex + i, lineRange);
							selection.SelectRange(new EditPosition(lineIndex + i, lineRange.Min), new EditPosition(lineIndex + i, lineRange.Max));
							// When there are more ranges than text lines, the extra lines receive
							// empty text, which only deletes their part of the block.
							// Virtual-space fill is added only on lines that receive text.
							string insertionText = ((i < lines.Length) ? GetVirtualCharFillString(selection.FirstEditPosition, true) : string.Empty) + ((i < lines.Length) ? lines[i] : string.Empty);
							// Skipping empty replacements avoids a document modification, and with
							// it an undo entry, for lines where nothing changes.
							if ((selection.Length > 0) || (!string.IsNullOrEmpty(insertionText)))
								syntaxEditor.Document.ReplaceText(type, selection.TextRange.StartOffset, selection.Length, insertionText, options & ~DocumentModificationOptions.CheckReadOnly, new WeakReference(this));
							if (lastEditPosition.IsEmpty) lastEditPosition = selection.EndEditPosition;
						}

						// Select text
						if ((firstEditPosition < lastEditPosition) && ((options & DocumentModificationOptions.SelectInsertedText) == DocumentModificationOptions.SelectInsertedText))
							selection.SelectRange(firstEditPosition, lastEditPosition, SelectionModes.Block);
						else if ((firstEditPosition < lastEditPosition) && (targetMode != SelectionModes.Block)) {
							// Extend selection to greater line and lesser character
							firstEditPosition = new EditPosition(firstEditPosition.Line, selection.FindHangingCharacterIndexForLine(firstEditPosition.Line));
							selection.SelectRange(firstEditPosition, lastEditPosition, SelectionModes.Block);
						}
						else selection.StartEditPosition = lastEditPosition;

						return true;
					}
				}

				// This path covers typing over a continuous-stream selection as well as deleting
				// one. Block deletion with stream text also falls through to here after the block
				// has been removed.
				if ((targetMode == SelectionModes.ContinuousStream) || ((insertionMode == SelectionModes.ContinuousStream) && (targetMode == SelectionModes.None))) {	// Insert/Overwrite continuous stream text

					// Insert virtual characters as appropriate for position
					bool hasVirtualChars = ((options & DocumentModificationOptions.NoVirtualCharacterFill) == 0);
					string virtualCharFillString = GetVirtualCharFillString(selection.FirstEditPosition, hasVirtualChars);

					// Determine auto-indent
					if ((type == DocumentModificationType.Enter) && (syntaxEditor.IndentType != IndentType.None)) {
						SmartIndentEventArgs e = new SmartIndentEventArgs();
						e.IndentAmount = syntaxEditor.Document.Lines[syntaxEditor.Document.Lines.IndexOf(selection.FirstOffset)].IndentAmount;

						// Intelligently indent
						if (syntaxEditor.IndentType == IndentType.Smart) syntaxEditor.RaiseSmartIndentEvent(e);

						// Get number of whitespace characters to the right of selection
						for (int offset = selection.LastOffset; offset < syntaxEditor.Document.Length; offset++) {
							if (!Char.IsWhiteSpace(syntaxEditor.Document[offset])) {
								doAutoIndent = ((syntaxEditor.IndentType == IndentType.Smart) && (e.IndentAmount > 0));
								break;
							}
							else if (syntaxEditor.Document[offset] == '\n')
								break;
							else autoLength++;
						}

						// Create auto-indent text
						if (syntaxEditor.Document.AutoConvertTabsToSpaces)
							autoIndent = new string(' ', e.IndentAmount);
						else {
							// Use tabs as often as possible...pad left-over spaces if any remain
							if (e.IndentAmount > 0) {
								// Tabs are used as far as possible and the remainder is padded
								// with spaces. For example, IndentAmount 10 with TabSize 4 gives
								// two tabs and two spaces.
								int tabCount = e.IndentAmount / syntaxEditor.Document.TabSize;
								int spaceCount = e.IndentAmount % syntaxEditor.Document.TabSize;
								autoIndent =
									((tabCount > 0) ? new string('\t', tabCount) : string.Empty) +
									((spaceCount > 0) ? new string(' ', spaceCount) : string.Empty);
							}
						}
					}

					int startOffset = selection.FirstOffset;
					int selectionEndOffset = 0;
					// With smart indentation and non-whitespace after the caret, only the typed
					// text goes in here. The indent is applied later, before the finally block, so it
					// replaces autoLength characters at the new selection end as a separate
					// AutoIndent modification inside the same undo group.
					if ((doAutoIndent) && (type == DocumentModificationType.Enter)) {	// Insert the text now and the indent afterwards
						selectionEndOffset = (virtualCharFillString.Length + text.Length);
						if (!syntaxEditor.Document.ReplaceText(type, selection.FirstOffset, selection.Length, virtualCharFillString + text, options, new WeakReference(this))) return false;
					}
					else {	// Otherwise...

						// Insert the text
						selectionEndOffset = (virtualCharFillString.Length + ((text != null) ? text.Length : 0) + autoIndent.Length);
						// Without smart indentation, the auto-indent text is inserted together
						// with the typed text, and the autoLength whitespace characters after the
						// selection are replaced as well. For example, a selection followed by "
						// x" gives autoLength 3, so those three spaces are swallowed and replaced
						// by autoIndent.
						if (!syntaxEditor.Document.ReplaceText(type, selection.FirstOffset, selection.Length + autoLength, virtualCharFillString + text + autoIndent, options, new WeakReference(this))) return false;
					}

					// Select text
					if ((selectionEndOffset > 0) && ((options & DocumentModificationOptions.SelectInsertedText) == DocumentModificationOptions.SelectInsertedText))
						selection.SelectRange(startOffset, selectionEndOffset);
				}

				// Block text pasted at a stream selection first deletes that selection. Each text
				// line is then placed at the same column on consecutive lines, and virtual lines
				// or spaces are added where needed.
				if (targetMode == SelectionModes.Block) {	// Change insertion mode to block

					// Delete current selection first if overwriting
					if ((insertionMode == SelectionModes.ContinuousStream) && (!syntaxEditor.Document.DeleteText(type, selection.FirstOffset, selection.Length, options, new WeakReference(this)))) return false;

					string[] lines = text.Split('\n');

					// Retrieve block selection info
					Range[] ranges = selection.GetBlockSelectionRanges(null, (options & DocumentModificationOptions.CheckReadOnly) == DocumentModificationOptions.CheckReadOnly, false, lines.Length);
					if (ranges == null) return false;

					firstEditPosition = selection.FirstEditPosition;
					lastEditPosition = EditPosition.Empty;

					int lineIndex = selection.FirstEditPosition.Line;
					// This loop also goes from bottom to top so that offsets on the earlier lines
					// stay valid.
					for (int i = ranges.Length - 1; i >= 0; i--) {
						selection.SelectRange(new EditPosition(lineIndex + i, ranges[i].Min), new EditPosition(lineIndex + i, ranges[i].Max));
						string insertionText = ((i < lines.Length) ? GetVirtualCharFillString(selection.FirstEditPosition, true) : string.Empty);
						syntaxEditor.Document.ReplaceText(type, selection.TextRange.StartOffset, selection.Length, insertionText + ((i < lines.Length) ? lines[i] : string.Empty), options & ~DocumentModificationOptions.CheckReadOnly, new WeakReference(this));
						if (lastEditPosition.IsEmpty) lastEditPosition = selection.EndEditPosition;
					}

					// Select text
					if ((firstEditPosition < lastEditPosition) && ((options & DocumentModificationOptions.SelectInsertedText) == DocumentModificationOptions.SelectInsertedText))
						selection.SelectRange(firstEditPosition, lastEditPosition, SelectionModes.Block);
					else
						selection.StartEditPosition = lastEditPosition;

					return true;
				}

				// Auto-indent
				if ((doAutoIndent) && (!syntaxEditor.Document.ReplaceText(DocumentModificationType.AutoIndent, selection.EndOffset, autoLength, autoIndent, options, new WeakReference(this)))) return false;
			}
			finally {
				if (groupActions) syntaxEditor.Document.UndoRedo.EndGroup();
				if (isBlockSelection) syntaxEditor.Document.ResumeParsing();
				selection.ResumeEvents();
			}

			return true;
		}

		/// <summary>
		/// Causes the caller to initiate a drag-drop operation.
		/// </summary>
		private void DoDragDrop() {
			SetSelectionState(SelectionState.None);
			ReleaseMouseCapture();
			syntaxEditor.DoDragDrop(this);
		}

		/// <summary>
		/// Performs the appropriate drag-n-drop move of the specified range.
		/// </summary>
		internal void DoDragDropMove(EditorView dragView, TextRange dragTextRange, EditPosition dropEditPosition, bool move, bool isBlock, bool reselect) {
			if (dragTextRange.Length == 0) return;

			string dragText;
			try {
				selection.SuspendEvents();
				// The removal and the insertion form one undo group, so a drag-move is undone as a
				// single step.
				syntaxEditor.Document.UndoRedo.StartGroup(DocumentModificationType.DragAndDrop);
				if (isBlock) {
					// Get text and delete original if moving
					if (dragView != null) {
						dragText = dragView.SelectedText;
						if (move) dragView.DeleteSelectedText(DocumentModificationType.DragAndDrop);
					}
					else {
						dragText = syntaxEditor.Document.GetSubstring(dragTextRange);
						if (move) syntaxEditor.Document.DeleteText(DocumentModificationType.DragAndDrop, dragTextRange.FirstOffset, dragTextRange.AbsoluteLength, DocumentModificationOptions.None, new WeakReference(this));
					}

					// Move to drop point and paste
					selection.StartEditPosition = dropEditPosition;
					ReplaceSelectedText(DocumentModificationType.DragAndDrop, dragText, DocumentModificationOptions.CheckReadOnly | DocumentModificationOptions.IsBlock | (reselect ? DocumentModificationOptions.SelectInsertedText : DocumentModificationOptions.None));
				}
				else {
					// A drop offset behind the dragged text moves back by the drag length, because
					// that text is deleted first. For example, dragging the range 10 to 15 and
					// dropping at 20 inserts at 15. A drop inside the dragged range collapses to
					// its start.
					int dropOffset = PositionToOffset(dropEditPosition);

					// If drop point is after drag-end point, subtract length of drag
					if ((move) && (dropOffset >= dragTextRange.EndOffset))
						dropOffset -= dragTextRange.Length;
					else if ((move) && (dropOffset >= dragTextRange.StartOffset))
						dropOffset -= (dropOffset - dragTextRange.StartOffset);

					// Get text and delete original if moving
					dragText = syntaxEditor.Document.GetSubstring(dragTextRange, LineTerminator.Newline);
					if (move) syntaxEditor.Document.DeleteText(DocumentModificationType.DragAndDrop, dragTextRange.FirstOffset, dragTextRange.AbsoluteLength, DocumentModificationOptions.None, new WeakReference(this));

					// Move to drop point and paste
					selection.StartOffset = dropOffset;
					ReplaceSelectedText(DocumentModificationType.DragAndDrop, dragText, DocumentModificationOptions.CheckReadOnly | (reselect ? DocumentModificationOptions.SelectInsertedText : DocumentModificationOptions.None));
				}
			}
			finally {
				syntaxEditor.Document.UndoRedo.EndGroup();
				selection.ResumeEvents();
			}
		}

		/// <summary>
		/// Processes the adornments of a single <see cref="DocumentLine"/> that is visible in the editor.
		/// </summary>
		private void DrawAdornments(PaintEventArgs e, Rectangle bounds, DocumentLine documentLine, DisplayLine displayLine, DisplayLineLayout lineLayout, HighlightingStyleResolver resolver, TextRange textRange, SpanIndicator indicator, bool allowFullLineBordersIfLineFeed) {
			if (textRange.IsZeroLength) return;
			// The range is extended by one character so that a range ending on the line terminator
			// still counts as overlapping this display line.
			TextRange displayLineRange = new TextRange(displayLine.TextRange.StartOffset, displayLine.TextRange.EndOffset + 1);
			if (!displayLineRange.OverlapsWith(textRange)) return;

			// A single character sitting exactly on the line end, usually the line feed, is drawn
			// as one cell rather than as a border that runs to the edge of the view.
			bool oneCharAtLineEnd = ((textRange.StartOffset == displayLine.EndOffset) && (textRange.AbsoluteLength == 1));
			bool startsBeforeDisplayLine = textRange.StartOffset < displayLine.StartOffset;
			bool endsAfterDisplayLine = (textRange.EndOffset > displayLine.EndOffset) && (!oneCharAtLineEnd) && allowFullLineBordersIfLineFeed;

			// Determine start index
			int startIndex = startsBeforeDisplayLine ? 0 : lineLayout.IndexOfOffset(textRange.StartOffset);

			// Determine end index
			int endIndex = (endsAfterDisplayLine | oneCharAtLineEnd) ? lineLayout.Count + 1 : lineLayout.IndexOfOffset(textRange.EndOffset);

			// Determine start x location
			int startX = this.TextStartX + (startsBeforeDisplayLine ? 0 : lineLayout[startIndex].Left);

			// Determine end x location
			int endX = this.TextStartX + (endsAfterDisplayLine ? (int.MaxValue - this.TextStartX) : lineLayout[endIndex].Left);
			if ((startX >= bounds.Right) || (endX < bounds.Left)) return;

			// Create the box the text range will fill
			Rectangle textRangeBounds = new Rectangle(Math.Max(startX, bounds.Left), bounds.Top, Math.Min(endX, bounds.Right) - Math.Max(startX, bounds.Left), bounds.Height);

			if (indicator != null) indicator.ApplyHighlightingStyleAdornments(resolver);

			// Draw adornments from highlighting style
			if (resolver.LineCount > 0) {
				for (int i = 0; i < resolver.LineCount; i++) {

					HighlightingStyleResolver.LineInfo info = resolver.GetLineInfo(i);
					Pen pen = new Pen(info.Color);
					switch (info.Style) {
						case HighlightingStyleLineStyle.Dot:
							pen.DashStyle = DashStyle.Dot;
							break;
						case HighlightingStyleLineStyle.Dash:
							pen.DashStyle = DashStyle.Dash;
							break;
						case HighlightingStyleLineStyle.DashDot:
							pen.DashStyle = DashStyle.DashDot;
							break;
					}

					if (info.IsBorder) {		// Borders

						bool isRounded = (info.CornerStyle == HighlightingStyleBorderCornerStyle.SinglePixelRounded) && (pen.DashStyle == DashStyle.Solid);

						// Start
						if (this.TextStartX + lineLayout[startIndex].Left == textRangeBounds.Left)
							e.Graphics.DrawLine(pen, startX, textRangeBounds.Top + ((startsBeforeDisplayLine || (!isRounded)) ? 0 : 1), startX, textRangeBounds.Bottom - ((endsAfterDisplayLine || (!isRounded)) ? 0 : 1) - 1);

						// End
						if (!endsAfterDisplayLine)
							e.Graphics.DrawLine(pen, endX - 1, textRangeBounds.Top + ((startsBeforeDisplayLine || (!isRounded)) ? 0 : 1), endX - 1, textRangeBounds.Bottom - ((endsAfterDisplayLine || (!isRounded)) ? 0 : 1) - 1);
				
						// Top
						if (startsBeforeDisplayLine) {
							// When the range began on the previous display line, the top edge is
							// drawn only where the previous line does not cover this line. The
							// previous line's x range is what tells those two apart.
							Range previousLineXRange = (displayLine.Index > 0) ? displayLines.GetLayout(displayLine.Index - 1).GetXLocationRangeForTextRange(textRange, displayLines[displayLine.Index - 1].HasHardLineBreak, allowFullLineBordersIfLineFeed) : Range.Empty;
							if ((previousLineXRange.Min != -1) && (previousLineXRange.Max == int.MaxValue) && (textRangeBounds.Width > 0) && ((this.TextStartX + previousLineXRange.Min) >= bounds.Left))
								e.Graphics.DrawLine(pen, bounds.Left, textRangeBounds.Top, Math.Min(textRangeBounds.Right - 1, this.TextStartX + previousLineXRange.Min), textRangeBounds.Top);
						}
						else if (textRangeBounds.Width > 0)
							e.Graphics.DrawLine(pen, startX + ((isRounded) ? 1 : 0), textRangeBounds.Top, textRangeBounds.Right - 1 - ((isRounded) ? 1 : 0), textRangeBounds.Top);

						// Bottom
						if (endsAfterDisplayLine) {
							Range nextLineXRange = (displayLine.Index < displayLines.Count - 1) ? displayLines.GetLayout(displayLine.Index + 1).GetXLocationRangeForTextRange(textRange, displayLines[displayLine.Index + 1].HasHardLineBreak, allowFullLineBordersIfLineFeed) : Range.Empty;
							if ((nextLineXRange.Min == -1) && (nextLineXRange.Max != int.MaxValue) && (textRangeBounds.Width > 0) && ((this.TextStartX + nextLineXRange.Max) < bounds.Right))
								e.Graphics.DrawLine(pen, Math.Max(textRangeBounds.Left, this.TextStartX + nextLineXRange.Max - 1), textRangeBounds.Bottom - 1, bounds.Right - 1, textRangeBounds.Bottom - 1);
						}
						else if (textRangeBounds.Width > 0)
							e.Graphics.DrawLine(pen, startX + ((isRounded) ? 1 : 0), textRangeBounds.Bottom - 1, textRangeBounds.Right - 1 - ((isRounded) ? 1 : 0), textRangeBounds.Bottom - 1);
					}
					else {						// Non border

						// Create and intersect a rect to actually draw in
						Rectangle clipRect = new Rectangle(Math.Max(startX, bounds.Left), bounds.Top, Math.Min(this.TextStartX + lineLayout[endIndex].Left, bounds.Right) - Math.Max(startX, bounds.Left), bounds.Height);

						// Get font offset info to determine where to place the line
						SyntaxEditorRenderingCache.FontInfo renderingInfo = syntaxEditor.RenderingCache.GetFontInfoAtOffset(documentLine.Index, textRange.StartOffset);
						// The adornment line is placed relative to the font descent. Lines that
						// are not underlines, such as strikethrough, are moved up towards the
						// middle of the clip rectangle.
						int yMiddle = clipRect.Bottom + renderingInfo.descentOffset - 2;
						if (!info.IsUnderline) yMiddle -= ((yMiddle - clipRect.Top) / 2) - 2;

						if (info.Style == HighlightingStyleLineStyle.Wave) {
							if (yMiddle + 1 >= clipRect.Bottom) yMiddle--;
							int x = clipRect.Left;

							// Align the start of the wave with its phase
							switch ((x + firstVisibleX) % 4) {
								case 1:
									e.Graphics.DrawLine(pen, x, yMiddle, x + 1, yMiddle - 1);
									x++;
									break;
								case 3:
									e.Graphics.DrawLine(pen, x, yMiddle, x + 1, yMiddle + 1);
									x++;
									break;
							}

							for (; x < clipRect.Right; x += 2) {
								if ((x + firstVisibleX) % 4 == 0)
									e.Graphics.DrawLine(pen, x, yMiddle + 1, x + 1, yMiddle);
								else
									e.Graphics.DrawLine(pen, x, yMiddle - 1, x + 1, yMiddle);
							}
						}
						else if (info.Weight == HighlightingStyleLineWeight.Double) {
							e.Graphics.DrawLine(pen, startX, yMiddle - 1, clipRect.Right - 1, yMiddle - 1);
							e.Graphics.DrawLine(pen, startX, yMiddle + 1, clipRect.Right - 1, yMiddle + 1);
						}
						else
							e.Graphics.DrawLine(pen, startX, yMiddle, clipRect.Right - 1, yMiddle);
					}

					pen.Dispose();
				}
			}
			
			// Draw indicator marks
			if (indicator != null) indicator.DrawMarks(e, this, textRangeBounds, displayLine.Index, textRange);
		}

		/// <summary>
		/// Handles drawing the selection border around a single display line.
		/// </summary>
		private void DrawSelectionBorder(PaintEventArgs e, Rectangle bounds, DisplayLine displayLine, DisplayLineLayout lineLayout, Color color) {

			Pen pen = new Pen(color);

			EditPositionRange epr = selection.EditPositionRange.NormalizedEditPositionRange;
			bool lineAboveI = epr.StartPosition.Line < displayLine.Index;
			bool lineBelowI = epr.EndPosition.Line > displayLine.Index;

			Range lineRange = lineLayout.GetXLocationRangeForEditPositionRange(displayLine.Index, selection.GetSelectionRangeForDisplayLine(epr, lineLayout, displayLine.Index));
			Range xRangeLineI = new Range(lineRange.Min, lineRange.Max);
			// The x range is clipped to the paint bounds. A Max of int.MaxValue marks a selection
			// that runs on to the next line, and TextStartX is not added to it so that it cannot
			// overflow.
			xRangeLineI.Min = Math.Max(this.TextStartX + xRangeLineI.Min, bounds.Left);
			xRangeLineI.Max = Math.Min(this.TextStartX + (xRangeLineI.Max - ((xRangeLineI.Max == int.MaxValue) ? this.TextStartX : 0)), bounds.Right);

			// Left border
			if (xRangeLineI.Min == (this.TextStartX + lineRange.Min))
				e.Graphics.DrawLine(pen, xRangeLineI.Min, bounds.Top + (lineAboveI ? 0 : 1), xRangeLineI.Min, bounds.Bottom - (lineBelowI ? 0 : 1) - 1);

			// Right border
			if (xRangeLineI.Max == (this.TextStartX + lineRange.Max))
				e.Graphics.DrawLine(pen, xRangeLineI.Max - 1, bounds.Top + (lineAboveI ? 0 : 1), xRangeLineI.Max - 1, bounds.Bottom - (lineBelowI ? 0 : 1) - 1);
				
			// Top border
			if (lineAboveI) {
				Range xRangeLineIMinus1 = displayLines.GetLayout(displayLine.Index - 1).GetXLocationRangeForEditPositionRange(displayLine.Index - 1, selection.GetSelectionRangeForDisplayLine(epr, displayLines.GetLayout(displayLine.Index - 1), displayLine.Index - 1));
				xRangeLineIMinus1.Min = Math.Max(this.TextStartX + xRangeLineIMinus1.Min, bounds.Left);
				xRangeLineIMinus1.Max = Math.Min(this.TextStartX + (xRangeLineIMinus1.Max - ((xRangeLineIMinus1.Max == int.MaxValue) ? this.TextStartX : 0)), bounds.Right);

				// Where the line above overlaps this one, only the parts that stick out are drawn.
				// This lets adjacent selected lines merge into a single outline.
				if ((xRangeLineI.Max > xRangeLineIMinus1.Min) && (xRangeLineI.Min < xRangeLineIMinus1.Max)) {
					if (xRangeLineI.Min < xRangeLineIMinus1.Min) e.Graphics.DrawLine(pen, xRangeLineI.Min, bounds.Top, xRangeLineIMinus1.Min, bounds.Top);
					if (xRangeLineI.Max > xRangeLineIMinus1.Max) e.Graphics.DrawLine(pen, xRangeLineIMinus1.Max - 1, bounds.Top, xRangeLineI.Max - 1, bounds.Top);
				}
				else e.Graphics.DrawLine(pen, xRangeLineI.Min, bounds.Top, xRangeLineI.Max - 1, bounds.Top);
			}
			else e.Graphics.DrawLine(pen, xRangeLineI.Min, bounds.Top, xRangeLineI.Max - 1, bounds.Top);

			// Bottom border
			if (lineBelowI) {
				Range xRangeLineIPlus1 = displayLines.GetLayout(displayLine.Index + 1).GetXLocationRangeForEditPositionRange(displayLine.Index + 1, selection.GetSelectionRangeForDisplayLine(epr, displayLines.GetLayout(displayLine.Index + 1), displayLine.Index + 1));
				xRangeLineIPlus1.Min = Math.Max(this.TextStartX + xRangeLineIPlus1.Min, bounds.Left);
				xRangeLineIPlus1.Max = Math.Min(this.TextStartX + (xRangeLineIPlus1.Max - ((xRangeLineIPlus1.Max == int.MaxValue) ? this.TextStartX : 0)), bounds.Right);

				if ((xRangeLineI.Max > xRangeLineIPlus1.Min) && (xRangeLineI.Min < xRangeLineIPlus1.Max)) {
					if (xRangeLineI.Min < xRangeLineIPlus1.Min) e.Graphics.DrawLine(pen, xRangeLineI.Min, bounds.Bottom - 1, xRangeLineIPlus1.Min, bounds.Bottom - 1);
					if (xRangeLineI.Max > xRangeLineIPlus1.Max) e.Graphics.DrawLine(pen, xRangeLineIPlus1.Max - 1, bounds.Bottom - 1, xRangeLineI.Max - 1, bounds.Bottom - 1);
				}
				else e.Graphics.DrawLine(pen, xRangeLineI.Min, bounds.Bottom - 1, xRangeLineI.Max - 1, bounds.Bottom - 1);
			}
			else e.Graphics.DrawLine(pen, xRangeLineI.Min, bounds.Bottom - 1, xRangeLineI.Max - 1, bounds.Bottom - 1);

			pen.Dispose();
		}

		/// <summary>
		/// Draws a word wrap glyph centered vertically and horizontally in the specified rect on the specified hdc.
		/// </summary>
		private void DrawWordWrapGlyph(IntPtr hdc, Rectangle bounds, float xScale, float yScale) {
			// Three fixed glyph sizes are used: 5x7 for bounds narrower than 8, 8x7 for widths of
			// 8 to 10, and 11x10 for widths of 11 and more. Each glyph is centered and the left
			// edge is clamped to the bounds.
			if (bounds.Width < 8) {
				Size glyphSize = new Size(5, 7);
				int glyphLeft = bounds.Left + Math.Max(0, (bounds.Width - glyphSize.Width) / 2);
				int glyphTop = bounds.Top + (bounds.Height - glyphSize.Height) / 2;
				
				NativeMethods.SelectObject(hdc, syntaxEditor.RenderingCache.GetPen(syntaxEditor.RendererResolved.WordWrapGlyphColor));
				NativeMethods.MoveToEx(hdc, glyphLeft, glyphTop, xScale, yScale);
				NativeMethods.LineTo(hdc, glyphLeft, glyphTop, xScale, yScale);
				NativeMethods.LineTo(hdc, glyphLeft + 3, glyphTop, xScale, yScale);
				NativeMethods.LineTo(hdc, glyphLeft + 4, glyphTop + 1, xScale, yScale);
				NativeMethods.LineTo(hdc, glyphLeft + 4, glyphTop + 3, xScale, yScale);
				NativeMethods.LineTo(hdc, glyphLeft + 3, glyphTop + 4, xScale, yScale);
				NativeMethods.LineTo(hdc, glyphLeft, glyphTop + 4, xScale, yScale);
				NativeMethods.LineTo(hdc, glyphLeft + 2, glyphTop + 2, xScale, yScale);
				NativeMethods.LineTo(hdc, glyphLeft + 2, glyphTop + 6, xScale, yScale);
				NativeMethods.LineTo(hdc, glyphLeft, glyphTop + 4, xScale, yScale);
			}
			else if (bounds.Width >= 11) {
				Size glyphSize = new Size(11, 10);
				int glyphLeft = bounds.Left + Math.Max(0, (bounds.Width - glyphSize.Width) / 2);
				int glyphTop = bounds.Top + (bounds.Height - glyphSize.Height) / 2;

				NativeMethods.SelectObject(hdc, syntaxEditor.RenderingCache.GetPen(syntaxEditor.RendererResolved.WordWrapGlyphColor));
				NativeMethods.MoveToEx(hdc, glyphLeft, glyphTop, xScale, yScale);
				NativeMethods.LineTo(hdc, glyphLeft + 8, glyphTop, xScale, yScale);
				NativeMethods.LineTo(hdc, glyphLeft + 10, glyphTop + 2, xScale, yScale);
				NativeMethods.LineTo(hdc, glyphLeft + 10, glyphTop + 4, xScale, yScale);
				NativeMethods.LineTo(hdc, glyphLeft + 8, glyphTop + 6, xScale, yScale);
				NativeMethods.LineTo(hdc, glyphLeft + 1, glyphTop + 6, xScale, yScale);
				NativeMethods.LineTo(hdc, glyphLeft + 4, glyphTop + 3, xScale, yScale);
				NativeMethods.LineTo(hdc, glyphLeft + 4, glyphTop + 9, xScale, yScale);
				NativeMethods.LineTo(hdc, glyphLeft + 1, glyphTop + 6, xScale, yScale);
				NativeMethods.LineTo(hdc, glyphLeft + 3, glyphTop + 5, xScale, yScale);
				NativeMethods.LineTo(hdc, glyphLeft + 3, glyphTop + 7, xScale, yScale);
			}
			else {
				Size glyphSize = new Size(8, 7);
				int glyphLeft = bounds.Left + Math.Max(0, (bounds.Width - glyphSize.Width) / 2);
				int glyphTop = bounds.Top + (bounds.Height - glyphSize.Height) / 2;

				NativeMethods.SelectObject(hdc, syntaxEditor.RenderingCache.GetPen(syntaxEditor.RendererResolved.WordWrapGlyphColor));
				NativeMethods.MoveToEx(hdc, glyphLeft, glyphTop, xScale, yScale);
				NativeMethods.LineTo(hdc, glyphLeft + 5, glyphTop, xScale, yScale);
				NativeMethods.LineTo(hdc, glyphLeft + 7, glyphTop + 1, xScale, yScale);
				NativeMethods.LineTo(hdc, glyphLeft + 7, glyphTop + 3, xScale, yScale);
				NativeMethods.LineTo(hdc, glyphLeft + 6, glyphTop + 4, xScale, yScale);
				NativeMethods.LineTo(hdc, glyphLeft + 1, glyphTop + 4, xScale, yScale);
				NativeMethods.LineTo(hdc, glyphLeft + 3, glyphTop + 2, xScale, yScale);
				NativeMethods.LineTo(hdc, glyphLeft + 3, glyphTop + 6, xScale, yScale);
				NativeMethods.LineTo(hdc, glyphLeft + 1, glyphTop + 4, xScale, yScale);
			}
		}

		/// <summary>
		/// Ensures that the specified edit position is visible in the view.
		/// </summary>
		private void EnsureVisible(EditPosition editPosition) {

			DisplayLineLayout lineLayout = displayLines.GetLayout(editPosition.Line);
			int	vScrollBarValue = -1;
			int	hScrollBarValue = -1;

			// If nothing is visible yet, the target line is placed at the top. A line below the
			// view is scrolled only far enough to become the last visible line.
			if ((editPosition.Line < firstVisibleDisplayLineIndex) || (visibleDisplayLineCount == 0)) {
				vScrollBarValue = editPosition.Line;
			}
			else if (editPosition.Line > firstVisibleDisplayLineIndex + visibleDisplayLineCount - 1) {
				vScrollBarValue = Math.Max(0, editPosition.Line - (visibleDisplayLineCount - 1));
			}

			// Horizontal scrolling happens only when lines are not wrapped to the window. When
			// wrapping to a column, lines can still be wider than the view.
			if (syntaxEditor.WordWrap == WordWrapType.None || displayLines.WordWrapColumnIndex > 0 || !syntaxEditor.Document.Multiline) {
				if (lineLayout[editPosition.Character].Left < this.firstVisibleX) {
					// The view jumps so that the caret sits three quarters of the visible width
					// from the right. For example, 80 visible columns with 7-pixel characters
					// gives firstVisibleX = caretX - 420, clamped at 0.
					hScrollBarValue = Math.Max(0, lineLayout[editPosition.Character].Left - (int)((this.visibleColumnCount * 0.75f) * (float)syntaxEditor.CharacterWidth));
				}
				else if ((this.TextStartX + lineLayout[editPosition.Character].Left + (((syntaxEditor.WordWrap == WordWrapType.None) ? 2 : 1) * syntaxEditor.CharacterWidth)) > this.textAreaBounds.Right) {
					hScrollBarValue = Math.Max(0, lineLayout[editPosition.Character].Left - (int)((this.visibleColumnCount * 0.75f) * (float)syntaxEditor.CharacterWidth));
				}
			}

			Scroll(vScrollBarValue, hScrollBarValue);
		}

		/// <summary>
		/// Gets the current vertical location.
		/// </summary>
		internal int FirstVisibleY { get { return firstVisibleY; } }

		/// <summary>
		/// Returns the number of characters at the given offset.
		/// </summary>
		internal int GetCharacterCountAtOffset(int offset) {
			int displayLineIndex = displayLines.IndexOf(offset);
			DisplayLineLayout lineLayout = displayLines.GetLayout(displayLineIndex);
			return lineLayout[lineLayout.IndexOfOffset(offset)].CharacterCount;
		}

		/// <summary>
		/// Gets the indentation string for the current offset.
		/// </summary>
		/// <param name="offset">The offset for which to retrieve the indentation string, or -1.</param>
		internal string GetIndentationString(int offset) {
			if ((syntaxEditor == null) || (!syntaxEditor.Document.AutoConvertTabsToSpaces))
				return "\t";
			else if (offset == -1)
				return new string(' ', syntaxEditor.Document.TabSize);
			else
				return new string(' ', syntaxEditor.Document.TabSize - (GetCharacterColumn(offset) % syntaxEditor.Document.TabSize));
		}

		/// <summary>
		/// Gets the outdentation string for the current offset.
		/// </summary>
		/// <param name="offset">The offset for which to retrieve the outdentation string, or -1.</param>
		internal string GetOutdentation(int offset) {
			if ((syntaxEditor == null) || (!syntaxEditor.Document.AutoConvertTabsToSpaces))
				return "\t";
			else if (offset == -1)
				return new string(' ', syntaxEditor.Document.TabSize);
			else
				return new string(' ', syntaxEditor.Document.TabSize - (GetCharacterColumn(offset) % syntaxEditor.Document.TabSize));
		}

		/// <summary>
		/// Gets the fill string of a specified position.
		/// </summary>
		internal string GetVirtualCharFillString(EditPosition position, bool returnCharacterFill) {
			string returnString = string.Empty;

			// Handle virtual lines
			if (displayLines.IsVirtualLine(position.Line))
				returnString = new string('\n', position.Line - displayLines.Count + 1);

			if (!returnCharacterFill) return returnString;

			// Handle virtual characters 
			DisplayLineLayout displayLineLayout = displayLines.GetLayout(position.Line);
			if (!displayLineLayout.IsVirtualChar(position.Character))
				return returnString;

			// Apply character fill
			DisplayLine displayLine = displayLines[position.Line];
			// This is the number of columns between the real line end and the virtual caret
			// column.
			int fillSpaceCount = position.Character - displayLineLayout.Count;
			if (syntaxEditor.Document.AutoConvertTabsToSpaces)
				return returnString + new string(' ', fillSpaceCount);
			else {
				// The first filler reaches the next tab stop from the line end. If the line
				// already ends on a stop, the count would equal TabSize and is reset to 0.
				int startSpaceCount = Math.Min(fillSpaceCount, syntaxEditor.Document.TabSize - (GetCharacterColumn(new EditPosition(position.Line, displayLineLayout.Count)) % syntaxEditor.Document.TabSize));
				if (startSpaceCount == syntaxEditor.Document.TabSize)
					startSpaceCount = 0;
				int tabCount = (fillSpaceCount - startSpaceCount) / syntaxEditor.Document.TabSize;
				int endSpaceCount = fillSpaceCount - startSpaceCount - (tabCount * syntaxEditor.Document.TabSize);

				StringBuilder stringBuilder = new StringBuilder();
				stringBuilder.Append(returnString);
				// When more filler follows, the partial run up to the tab stop is written as a
				// single tab. For example, with TabSize 4, line end at column 6 and caret at
				// column 13, this produces one tab, one more tab and three spaces.
				if (startSpaceCount > 0) stringBuilder.Append(((tabCount + endSpaceCount) > 0) ? "\t" : new string(' ', startSpaceCount));
				if (tabCount > 0) stringBuilder.Append(new string('\t', tabCount));
				if (endSpaceCount > 0) stringBuilder.Append(new string(' ', endSpaceCount));
				return stringBuilder.ToString();
			}
		}

		/// <summary>
		/// Gets a value indicating whether a horizontal split button occurs above the vertical scroll bar.
		/// </summary>
		private bool HasHorizontalSplitDragButton {
			get {
				return ((!isPrintView) && (showVerticalScrollBar) && (syntaxEditor.Document.Multiline) && (syntaxEditor.SplitType != SyntaxEditorSplitType.None) && (syntaxEditor.SplitType != SyntaxEditorSplitType.DualVertical) && (!syntaxEditor.HasHorizontalSplit) && (viewLocation == EditorViewLocation.Default));
			}
		}

		/// <summary>
		/// Gets a value indicating whether a vertical split button occurs beside the horizontal scroll bar.
		/// </summary>
		private bool HasVerticalSplitDragButton {
			get {
				return ((!isPrintView) && (showHorizontalScrollBar) && (syntaxEditor.Document.Multiline) &&(syntaxEditor.WordWrap == WordWrapType.None) && (syntaxEditor.SplitType != SyntaxEditorSplitType.None) && (syntaxEditor.SplitType != SyntaxEditorSplitType.DualHorizontal) && (!syntaxEditor.HasVerticalSplit) && (viewLocation == EditorViewLocation.Default));
			}
		}

		/// <summary>
		/// Returns the outlining state associated with the outlining node indicator box on the specified display line if the mouse location
		/// in X coordinates intersects with the outlining indicator.
		/// </summary>
		internal DisplayLineOutliningState HitTestForOutliningNodeIndicatorBox(int displayLineIndex, int x) {
			if (selectionMarginBounds.Contains(x, selectionMarginBounds.Top)) {
				switch (displayLines.GetOutliningState(displayLineIndex)) {
					case DisplayLineOutliningState.ExpandedBlockStart:
					case DisplayLineOutliningState.ContractedBlock:
					case DisplayLineOutliningState.ExpandedSubBlockStart:
					case DisplayLineOutliningState.ContractedSubBlock:
						// The outlining box occupies the right part of the selection margin.
						// Clicks to the left of the last 6 pixels count as hitting the box.
						if (x <= selectionMarginBounds.Right - (7 - 1))
							return displayLines.GetOutliningState(displayLineIndex);
						break;
				}
			}
			return DisplayLineOutliningState.None;
		}

		/// <summary>
		/// Invalidates the items in the view based on the given edit position range.
		/// </summary>
		private void Invalidate(EditPositionRange editPositionRange) {
			if ((editPositionRange.IsZeroLength) && (!syntaxEditor.CurrentLineHighlightingVisible)) return;
			// With current-line highlighting, the old caret line must also be repainted when a
			// collapsed selection moves, so the two ranges are combined.
			if ((syntaxEditor.CurrentLineHighlightingVisible) && (!editPositionRange.IsZeroLength) && (selection.IsZeroLength))
				editPositionRange = EditPositionRange.Union(editPositionRange, selection.EditPositionRange);

			int firstLine = editPositionRange.StartPosition.Line;
			int lastLine = editPositionRange.EndPosition.Line;

			// Only invalidate if in the visible range
			if ((lastLine < firstVisibleDisplayLineIndex - 1) || (firstLine > firstVisibleDisplayLineIndex + visibleDisplayLineCount + 1)) return;

			// Intersect with visible range
			firstLine = Math.Max(firstLine, firstVisibleDisplayLineIndex);
			lastLine = Math.Max(firstLine, Math.Min(lastLine, firstVisibleDisplayLineIndex + visibleDisplayLineCount));

			Rectangle invalidateRect = Rectangle.Empty;
			for (int i = firstLine; i <= lastLine; i++) {
				Rectangle displayLineBounds = GetDisplayLineBounds(i);
				if ((displayLineBounds.Width > 0) && (displayLineBounds.Height > 0)) {
					if (invalidateRect == Rectangle.Empty)
						invalidateRect = displayLineBounds;
					else
						invalidateRect = Rectangle.Union(invalidateRect, displayLineBounds);
				}
			}

			if (invalidateRect != Rectangle.Empty)
				InvalidateCore(invalidateRect);
		}

		/// <summary>
		/// Invalidates the specified <see cref="TextRange"/> in the editor.
		/// </summary>
		internal void Invalidate(TextRange textRange) {
			// Repainting starts one line above the start, because changes can affect the line
			// before them, for example through a removed line feed.
			int firstLine = Math.Max(0, displayLines.IndexOf(textRange.StartOffset) - 1);
			Rectangle invalidateRect = Rectangle.Empty;
			// An end of int.MaxValue means that lines were inserted or deleted. Everything from
			// the first line to the bottom of the view is then repainted.
			if (textRange.EndOffset == int.MaxValue) {
				invalidateRect = GetDisplayLineBounds(firstLine);
				if (invalidateRect.Bottom < this.Bounds.Bottom)
					invalidateRect.Height = this.Bounds.Bottom - invalidateRect.Top;
			}
			else {
				int lastLine = firstLine;
				if (!displayLines[lastLine].Contains(textRange.EndOffset))
					lastLine = displayLines.IndexOf(textRange.EndOffset);
				for (int i = firstLine; i <= lastLine; i++) {
					Rectangle displayLineBounds = GetDisplayLineBounds(i);
					if ((displayLineBounds.Width > 0) && (displayLineBounds.Height > 0)) {
						if (invalidateRect == Rectangle.Empty)
							invalidateRect = displayLineBounds;
						else
							invalidateRect = Rectangle.Union(invalidateRect, displayLineBounds);
					}
				}
			}

			if (invalidateRect != Rectangle.Empty)
				InvalidateCore(invalidateRect);
		}

		/// <summary>
		/// Invalidates the specified region of the view.
		/// </summary>
		/// <param name="bounds">The region to invalidate.</param>
		internal void InvalidateCore(Rectangle bounds) {
			base.Invalidate(bounds);
		}

		/// <summary>
		/// Returns a value indicating whether the specified display line should be highlighted (due to current line highlighting) or not.
		/// </summary>
		internal bool IsDisplayLineHighlighted(DisplayLine displayLine) {
			if (hasFocus && syntaxEditor.CurrentLineHighlightingVisible)
				return ((selection.EndEditPosition.Line == displayLine.Index));
			return false;
		}

		/// <summary>
		/// Gets/sets whether the view can receive dropped drag-drop items.
		/// </summary>
		internal bool IsDropSite {
			get { return isDropSite; }
			set { isDropSite = value; }
		}

		/// <summary>
		/// Gets a value indicating whether this is the print view.
		/// </summary>
		/// <value><see langword="true"/> if this is the print view; otherwise, <see langword="false"/>.</value>
		internal bool IsPrintView { get { return isPrintView; } }

		/// <summary>
		/// Converts a unit location within the bounds of the control into the closest matching edit position.
		/// </summary>
		internal EditPosition LocationToPosition(Point location, LocationToPositionAlgorithm algorithm, bool forceVirtualSpace) {
			int	displayLineIndex = GetDisplayLineIndexFromYLocation(location.Y, algorithm);
			if (displayLineIndex == -1)
				return EditPosition.Empty;

			DisplayLineLayout	lineLayout	= displayLines.GetLayout(displayLineIndex);
			int					charIndex;

			switch (algorithm) {
				case LocationToPositionAlgorithm.BestFit:
					charIndex	= lineLayout.IndexOfXLocationBestFit(location.X - this.TextStartX, forceVirtualSpace || syntaxEditor.VirtualSpaceAtLineEndEnabled);
					break;
				case LocationToPositionAlgorithm.Absolute:
					if (location.X - this.TextStartX < 0) return EditPosition.Empty;

					// Don't go past end character (including line-feed character) if no virtual space
					if ((!forceVirtualSpace) && (!syntaxEditor.VirtualSpaceAtLineEndEnabled)) {
						int mouseX = location.X - this.TextStartX;
						int lastCharRightX = lineLayout.EndCharRightX;
						// If not the last display line in the document, include the line-feed "character" width
						int lineFeedWidth = (displayLineIndex < displayLines.Count - 1) ? lineLayout[lineLayout.Count].Width : 0;
						if (mouseX >= lastCharRightX + lineFeedWidth) return EditPosition.Empty;
					}

					// Find char index
					charIndex = lineLayout.IndexOfXLocationBlock(location.X - this.TextStartX, forceVirtualSpace || syntaxEditor.VirtualSpaceAtLineEndEnabled);
					if (charIndex == -1) return EditPosition.Empty;
					break;
				default:
					charIndex = lineLayout.IndexOfXLocationBlock(location.X - this.TextStartX, forceVirtualSpace || syntaxEditor.VirtualSpaceAtLineEndEnabled);
					break;
			}

			return new EditPosition(displayLineIndex, charIndex);
		}

		/// <summary>
		/// Notifies the editor when the document has changes.
		/// </summary>
		internal void NotifyDocumentTextChanged(DocumentModificationEventArgs e) {
			// If any line was inserted or deleted, every line below moves, so the invalidation is
			// extended to the end of the view.
			TextRange textRange = new TextRange(e.DirtyTextRange.StartOffset, ((e.Modification.LinesDeleted + e.Modification.LinesInserted) > 0) ? int.MaxValue : e.DirtyTextRange.EndOffset);

			Invalidate(textRange);

			// Check for necessary scroll on delete
			switch (syntaxEditor.WordWrap) {
				case WordWrapType.Window:
				case WordWrapType.ColumnResize:
					// When a single character is deleted under wrapping, the lines may rewrap and
					// move the caret out of view.
					if ((syntaxEditor.SelectedView == this) && (e.Modification.InsertedText.Length == 0) && (e.Modification.DeletedText.Length == 1))
						ScrollToCaret();
					break;
			}
		}

		/// <summary>
		/// Notifies the editor when the token mouse-over changed.
		/// </summary>
		private void NotifyTokenMouseOverChange(SyntaxEditorHitTestResult hitTestResult, MouseEventArgs e) {
			// Events are raised only when the token under the mouse changes. Leave is raised for
			// the old token before Enter for the new one.
			if ((mouseOverToken == hitTestResult.Token) || (syntaxEditor == null)) return;

			EditorViewMouseEventArgs tokenEvent = new EditorViewMouseEventArgs(hitTestResult, e.Button, e.Clicks, e.X, e.Y, e.Delta, mouseOverToken);
			if (mouseOverToken != null) syntaxEditor.OnTokenMouseLeave(tokenEvent);
			mouseOverToken = hitTestResult.Token;
			if (mouseOverToken != null) syntaxEditor.OnTokenMouseEnter(tokenEvent);
		}

		/// <summary>
		/// Handles the event when the control receives focus.
		/// </summary>
		internal void OnGotFocus() {
			hasFocus = true;
			UpdateCaretPosition();

			// Invalidate whole view
			InvalidateCore(this.Bounds);
		}

		/// <summary>
		/// Handles the event when the control loses focus.
		/// </summary>
		internal void OnLostFocus() {
			hasFocus = false;
			// Losing focus ends any mouse selection, pan or pending drag.
			if (selectionState != SelectionState.None) SetSelectionState(SelectionState.None);
			
			// Invalidate whole view
			InvalidateCore(this.Bounds);
		}

		/// <summary>
		/// Prints the next page.
		/// </summary>
		/// <returns><b>True</b> if more pages remain; otherwise <b>false</b>.</returns>
		internal bool PrintNextPage(Graphics g) {
			Render(new PaintEventArgs(g, this.Bounds));
			// Each printed page moves forward by one full page of lines. The return value reports
			// whether any display lines remain.
			firstVisibleDisplayLineIndex += visibleDisplayLineCount;
			return (firstVisibleDisplayLineIndex < displayLines.Count);
		}

		/// <summary>
		/// Handles the universal timer tick while panning, selecting or waiting for a drag.
		/// </summary>
		internal void ProcessUniversalTimerTick(SyntaxEditor syntaxEditor) {
			switch (selectionState) {
				case SelectionState.Panning:
					Point pt = syntaxEditor.PointToClient(Cursor.Position);
					int vScrollValue = firstVisibleDisplayLineIndex;
					// Panning speed grows with the distance from the indicator: 1 line within 30
					// pixels, 2 within 100 pixels, and 5 beyond that.
					if (pt.Y < panningIndicatorBounds.Top) {
						if (panningIndicatorBounds.Top - pt.Y < 30)
							vScrollValue--;
						else if (panningIndicatorBounds.Top - pt.Y < 100)
							vScrollValue -= 2;
						else
							vScrollValue -= 5;
						this.FirstVisibleDisplayLineIndex = vScrollValue;
					}
					else if (pt.Y >= panningIndicatorBounds.Bottom) {
						if (pt.Y - panningIndicatorBounds.Bottom < 30)
							vScrollValue++;
						else if (pt.Y - panningIndicatorBounds.Bottom < 100)
							vScrollValue += 2;
						else
							vScrollValue += 5;
						this.FirstVisibleDisplayLineIndex = vScrollValue;
					}
					break;
				case SelectionState.DragDropReady:
					DoDragDrop();
					break;
				case SelectionState.SelectingContinuousStreamCharacters:
				case SelectionState.SelectingContinuousStreamWords:
				case SelectionState.SelectingBlockCharacters:
				case SelectionState.SelectingBlockWords:
					Point pt2 = syntaxEditor.PointToClient(Cursor.Position);
					vScrollValue = firstVisibleDisplayLineIndex;
					int hScrollValue = firstVisibleX;

					// Auto-scrolling during a drag selection starts only when the mouse is outside
					// the text area. The step grows with distance: 1, 2 or 5 lines or characters,
					// with thresholds at 10 and 20 pixels.
					if (pt2.Y < this.textAreaBounds.Top) {
						if (this.textAreaBounds.Top - pt2.Y < 10)
							vScrollValue--;
						else if (this.textAreaBounds.Top - pt2.Y < 20)
							vScrollValue -= 2;
						else
							vScrollValue -= 5;
						vScrollValue = Math.Max(0, vScrollValue);
					}
					else if (pt2.Y > this.textAreaBounds.Bottom) {
						if (pt2.Y - this.textAreaBounds.Bottom < 10)
							vScrollValue++;
						else if (pt2.Y - this.textAreaBounds.Bottom < 20)
							vScrollValue += 2;
						else
							vScrollValue += 5;
					}

					if (pt2.X < this.textAreaBounds.Left) {
						if (this.textAreaBounds.Left - pt2.X < 10)
							hScrollValue -= syntaxEditor.CharacterWidth;
						else if (this.textAreaBounds.Left - pt2.X < 20)
							hScrollValue -= 2 * syntaxEditor.CharacterWidth;
						else
							hScrollValue -= 5 * syntaxEditor.CharacterWidth;
						hScrollValue = Math.Max(0, hScrollValue);
					}
					else if (pt2.X > this.textAreaBounds.Right) {
						if (pt2.X - this.textAreaBounds.Right < 10)
							hScrollValue += syntaxEditor.CharacterWidth;
						else if (pt2.X - this.textAreaBounds.Right < 20)
							hScrollValue += 2 * syntaxEditor.CharacterWidth;
						else
							hScrollValue += 5 * syntaxEditor.CharacterWidth;
					}

					if (!textAreaBounds.Contains(pt2)) {
						// A selection that began in a margin does not auto-scroll while the mouse
						// stays in a margin. Margin line selection is handled in OnMouseMove
						// instead.
						if ((this.selectionAnchorInTextArea) ||
							(!((syntaxEditor.LineNumberMarginVisible) && (this.lineNumberMarginBounds.Contains(pt2))) &&
							!((syntaxEditor.UserMarginVisible) && (this.userMarginBounds.Contains(pt2))) &&
							!(this.selectionMarginBounds.Contains(pt2)))) {
							Scroll(vScrollValue, hScrollValue);
							EditPosition newPosition;
							switch (this.selectionState) {
								case SelectionState.SelectingContinuousStreamCharacters:
								case SelectionState.SelectingBlockCharacters:
									newPosition = this.LocationToPosition(pt2, LocationToPositionAlgorithm.BestFit, (this.selectionState == SelectionState.SelectingBlockCharacters));
									this.selection.SelectRange(new EditPositionRange(this.selection.StartEditPosition, newPosition));
									break;
								case SelectionState.SelectingContinuousStreamWords:
								case SelectionState.SelectingBlockWords:
									newPosition = this.LocationToPosition(pt2, LocationToPositionAlgorithm.BestFit, (this.selectionState == SelectionState.SelectingBlockWords));
									int newOffset = this.PositionToOffset(newPosition);
									TextRange rangeAtAnchor = syntaxEditor.Document.GetWordTextRange(this.wordSelectionAnchorOffset);
									TextRange rangeAtNew = syntaxEditor.Document.GetWordTextRange(newOffset);
									// Word selection always covers whole words at both ends. When
									// the mouse is before the anchor, the range runs from the
									// anchor word's end back to the new word's start.
									if (rangeAtAnchor.StartOffset <= rangeAtNew.StartOffset)
										this.selection.SelectRange(new TextRange(rangeAtAnchor.StartOffset, rangeAtNew.EndOffset));
									else
										this.selection.SelectRange(new TextRange(rangeAtAnchor.EndOffset, rangeAtNew.StartOffset));
									break;
							}
						}
					}

					break;
			}

			// Restart the timer
			syntaxEditor.StartUniversalTimer(DragScrollTimerId);
		}

		/// <summary>
		/// Scrolls the view while dragging and the mouse cursor is near an edge of the text area.
		/// </summary>
		internal void ProcessPossibleDragScroll(Point pt) {
			int vScrollValue = firstVisibleDisplayLineIndex;
			int hScrollValue = firstVisibleX;

			// Check for enough room to scroll
			if (textAreaBounds.Height > 30) {

				if ((pt.Y >= textAreaBounds.Top) && (pt.Y < textAreaBounds.Top + 10)) {
					if (pt.Y < textAreaBounds.Top + 5)
						vScrollValue -= 3;
					else
						vScrollValue--;
					vScrollValue = Math.Max(0, vScrollValue);
				}
				else if ((pt.Y < textAreaBounds.Bottom) && (pt.Y >= textAreaBounds.Bottom - 10)) {
					if (pt.Y >= textAreaBounds.Bottom - 5)
						vScrollValue += 3;
					else
						vScrollValue++;
				}
			}
			if (textAreaBounds.Width > 30) {

				if ((pt.X >= textAreaBounds.Left) && (pt.X < textAreaBounds.Left + 10)) {
					if (pt.X < textAreaBounds.Left + 5)
						hScrollValue -= 3 * syntaxEditor.CharacterWidth;
					else
						hScrollValue -= syntaxEditor.CharacterWidth;
					hScrollValue = Math.Max(0, hScrollValue);
				}
				else if ((pt.X < textAreaBounds.Right) && (pt.X >= textAreaBounds.Right - 10)) {
					EditPosition locationPosition = this.LocationToPosition(pt, LocationToPositionAlgorithm.BestFit);
					// The view does not scroll right while the text under the mouse ends well
					// before the right edge.
					if (this.GetCharacterBounds(locationPosition).Right < textAreaBounds.Right - 10) return;
					if (pt.X >= textAreaBounds.Right - 5)
						hScrollValue += 3 * syntaxEditor.CharacterWidth;
					else
						hScrollValue += syntaxEditor.CharacterWidth;
				}
			}

			Scroll(vScrollValue, hScrollValue);
		}

		/// <summary>
		/// Requests an edit command be executed.
		/// </summary>
		/// <returns>True if the command is handled; otherwise false.</returns>
		internal bool RaiseEditCommand(EditCommand command, bool isFromKeyTyping) {
			return syntaxEditor.MacroRecording.RaiseEditCommand(command, new EditCommandContext(this.selection, isFromKeyTyping));
		}

		/// <summary>
		/// Replaces selected text.
		/// </summary>
		/// <param name="type">The type of document modification being done.</param>
		/// <param name="text">The text to replace the selection with.</param>
		/// <param name="options">A bit mask combination of one or more <see cref="DocumentModificationOptions"/> values.</param>
		/// <param name="blockEditRangeAdjustFunc">A function used to adjust the selection range during a block edit.</param>
		/// <returns><b>True</b> if successful; otherwise <b>false</b>.</returns>
		/// <remarks>This function will raise the smart indent event, if appropriate, to obtain smart indentation information.</remarks>
		internal bool ReplaceSelectedText(DocumentModificationType type, string text, DocumentModificationOptions options, Func<int, Range, Range> blockEditRangeAdjustFunc) {
			return BasicReplaceSelectedText(type, text, options, blockEditRangeAdjustFunc);
		}

		/// <summary>
		/// Scrolls the view so the specified values are at the top or left.
		/// </summary>
		internal void Scroll(int desiredVScrollBarValue, int desiredHScrollBarValue) {
			// This reentrancy guard is needed because setting a scroll bar's Value raises
			// ValueChanged, which calls Scroll again.
			if (isScrolling) return;

			// Validate desired values
			if (desiredHScrollBarValue >= 0) {
				// Lines wrapped to the window never scroll horizontally. Values equal to the
				// current position become -1, meaning no change.
				if ((syntaxEditor.WordWrap != WordWrapType.None) && (displayLines.WordWrapColumnIndex <= 0) && syntaxEditor.Document.Multiline && (desiredHScrollBarValue > 0))
					desiredHScrollBarValue = 0;
				else if (firstVisibleX == desiredHScrollBarValue) desiredHScrollBarValue = -1;
			}
			if (desiredVScrollBarValue >= 0) {
				if (!syntaxEditor.Document.Multiline)
					desiredVScrollBarValue = 0;
				else if (firstVisibleDisplayLineIndex == desiredVScrollBarValue)
					desiredVScrollBarValue = -1;
			}

			if ((desiredVScrollBarValue < 0) && (desiredHScrollBarValue < 0)) return;

			isScrolling = true;

			// Hide the parameter info
			if ((desiredVScrollBarValue >= 0) && (syntaxEditor.IntelliPrompt.ParameterInfo.Visible))
				syntaxEditor.IntelliPrompt.ParameterInfo.Hide();

			// Suspend caret
			if (syntaxEditor.Caret != null) {
				syntaxEditor.Caret.Suspend(false);
				syntaxEditor.Update();
			}

			// Before we do anything, record current values
			int oldFirstVisibleDisplayLineIndex = firstVisibleDisplayLineIndex;
			int oldFirstVisibleX = firstVisibleX;

			// Perform vertical scroll bar change
			if (desiredVScrollBarValue >= 0) {
				// The value is clamped to VerticalScrollBarMaximum, which can exceed the bar's
				// Maximum with virtual space. The bar itself receives at most its own Maximum.
				int vScrollValue = verticalScrollBar != null ? Math.Max(verticalScrollBar.Minimum, Math.Min(this.VerticalScrollBarMaximum, desiredVScrollBarValue)) : desiredVScrollBarValue;
				firstVisibleDisplayLineIndex = vScrollValue;
				if ((verticalScrollBar != null) && (verticalScrollBar.Value != Math.Min(verticalScrollBar.Maximum, vScrollValue)))
					verticalScrollBar.Value = Math.Min(verticalScrollBar.Maximum, vScrollValue);
				// The horizontal maximum depends on the widest visible line, so it is recomputed
				// after a vertical scroll.
				UpdateScrollBarMaxes(true, false);
			}
			
			// Perform horizontal scroll bar change
			if (desiredHScrollBarValue >= 0) {
				int hScrollValue = horizontalScrollBar != null ? Math.Max(horizontalScrollBar.Minimum, Math.Min(this.HorizontalScrollBarMaximum, desiredHScrollBarValue)) : desiredHScrollBarValue;
				firstVisibleX = hScrollValue;
				if ((horizontalScrollBar != null) && (horizontalScrollBar.Value != Math.Min(horizontalScrollBar.Maximum, hScrollValue)))
					horizontalScrollBar.Value = Math.Min(horizontalScrollBar.Maximum, hScrollValue);
			}

			if (desiredVScrollBarValue >= 0) {
				if (desiredHScrollBarValue >= 0) {
					int xDelta = oldFirstVisibleX - firstVisibleX;
					int yDelta = (oldFirstVisibleDisplayLineIndex - firstVisibleDisplayLineIndex) * this.DisplayLineHeight;
					if (xDelta != 0 || yDelta != 0) {
						AddPendingScrollOperation(this.textAreaBounds, xDelta, yDelta);
					}
					// When both directions change, the text area is moved by both deltas. The
					// indicator and selection margins are repainted in full, because they must not
					// move horizontally.
					InvalidateCore(Rectangle.Union(this.indicatorMarginBounds, this.selectionMarginBounds));
				}
				else {
					// A vertical-only scroll moves everything from the indicator margin through
					// the text area, so the margins scroll together with the text.
					Rectangle indicatorLinenumberBounds = new Rectangle(this.indicatorMarginBounds.Left, this.textAreaBounds.Top, this.textAreaBounds.Right - this.indicatorMarginBounds.Left, this.textAreaBounds.Height);
					int yDelta = (oldFirstVisibleDisplayLineIndex - firstVisibleDisplayLineIndex) * this.DisplayLineHeight;
					if (yDelta != 0)
						AddPendingScrollOperation(indicatorLinenumberBounds, Orientation.Vertical, yDelta);
				}
			}
			else {
				// Perform hardware scrolling
				int xDelta = oldFirstVisibleX - firstVisibleX;
				if (xDelta != 0)
					AddPendingScrollOperation(this.textAreaBounds, Orientation.Horizontal, xDelta);
			}

			UpdateCaretPosition();

			// Resume caret
			if (syntaxEditor.Caret != null) syntaxEditor.Caret.Resume();

			// Panning scroll cursor
			if ((desiredVScrollBarValue >= 0) && (isPanning)) {
				syntaxEditor.Update();
				Rectangle invalidateRect = panningIndicatorBounds;
				// The pan image is redrawn both at its old position, shifted by the scroll, and at
				// its fixed position, because the scroll operation moved the painted image along
				// with the text.
				invalidateRect.Offset(0, (oldFirstVisibleDisplayLineIndex - firstVisibleDisplayLineIndex) * this.DisplayLineHeight);
				invalidateRect = Rectangle.Union(invalidateRect, panningIndicatorBounds);
				InvalidateCore(invalidateRect);
			}

			isScrolling = false;
		}

		/// <summary>
		/// Handles a request to scroll to the specified horizontal scroll bar value.
		/// </summary>
		private void ScrollHScrollBarTo(int value) {
			Scroll(-1, value);
		}

		/// <summary>
		/// Handles a request to scroll to the specified vertical scroll bar value.
		/// </summary>
		private void ScrollVScrollBarTo(int value) {
			Scroll(value, -1);
		}

		/// <summary>
		/// Gets or sets a value indicating whether to scroll to the caret when the selection is changed.
		/// </summary>
		internal bool ScrollToCaretOnSelectionChange {
			get { return scrollToCaretOnSelectionChange; }
			set { scrollToCaretOnSelectionChange = value; }
		}

		/// <summary>
		/// Sets the caret bounds at the specified position.
		/// </summary>
		internal void SetCaretPosition(EditPosition position) {
			if (syntaxEditor != null)
				if ((hasFocus || isDropSite) && (syntaxEditor.SelectedView == this)) {
					syntaxEditor.Caret.Bounds = GetCharacterBounds(position);
					syntaxEditor.UpdateSystemCaretPosition();
				}
		}

		/// <summary>
		/// Sets display lines on the view.
		/// </summary>
		internal void SetDisplayLines(DisplayLineCollection value) {
			displayLines = value;
		}

		/// <summary>
		/// Sets the current selection state and performs any processing associated with the state.
		/// </summary>
		private void SetSelectionState(SelectionState selectionState) {

			// Reset current state
			syntaxEditor.RegisterUniversalTimerHandler(DragScrollTimerId, null);
			syntaxEditor.StopUniversalTimer(DragScrollTimerId);
			syntaxEditor.StopPanning();

			// Set new state
			this.selectionState = selectionState;
			switch (selectionState) {
				case SelectionState.Panning:
					StartPanning(this.syntaxEditor.PointToClient(Control.MousePosition));
					syntaxEditor.RegisterUniversalTimerHandler(DragScrollTimerId, new SyntaxEditor.UniversalTimerHandler(ProcessUniversalTimerTick));
					syntaxEditor.StartUniversalTimer(DragScrollTimerId, PanScrollInterval);
					break;
				case SelectionState.SelectingContinuousStreamCharacters:
				case SelectionState.SelectingContinuousStreamWords:
				case SelectionState.SelectingBlockCharacters:
				case SelectionState.SelectingBlockWords:
					syntaxEditor.RegisterUniversalTimerHandler(DragScrollTimerId, new SyntaxEditor.UniversalTimerHandler(ProcessUniversalTimerTick));
					syntaxEditor.StartUniversalTimer(DragScrollTimerId, SelectionScrollInterval);
					break;
				case SelectionState.DragDropReady:
					syntaxEditor.RegisterUniversalTimerHandler(DragScrollTimerId, new SyntaxEditor.UniversalTimerHandler(ProcessUniversalTimerTick));
					syntaxEditor.StartUniversalTimer(DragScrollTimerId, DragDropDelay);
					break;
			}
		}

		/// <summary>
		/// Starts panning at the specified cursor location.
		/// </summary>
		internal void StartPanning(Point point) {
			isPanning = true;
			// The pan indicator is centered on the click and has the cursor's size. Panning speed
			// is measured from its edges.
			Size cursorSize = Cursor.Current.Size;
			panningIndicatorBounds = new Rectangle(point.X - (cursorSize.Width / 2), point.Y - (cursorSize.Height / 2), cursorSize.Width, cursorSize.Height);
			Invalidate();
		}

		/// <summary>
		/// Stops panning.
		/// </summary>
		internal void StopPanning() {
			if (!isPanning) return;
			isPanning = false;
			Invalidate();
		}

		/// <summary>
		/// Gets the left starting x-coordinate of the text area.
		/// </summary>
		private int TextStartX {
			get {
				return textAreaBounds.Left - firstVisibleX;
			}
		}

		/// <summary>
		/// Updates the caret position.
		/// </summary>
		internal void UpdateCaretPosition() {
			SetCaretPosition(selection.EndEditPosition);
		}

		/// <summary>
		/// Updates the scroll bar maximums.
		/// </summary>
		internal void UpdateScrollBarMaxes(bool updateHorizontal, bool updateVertical) {
		
			if (updateHorizontal && horizontalScrollBar != null) {
				// Update the maximum
				if ((syntaxEditor.WordWrap != WordWrapType.None) && (displayLines.WordWrapColumnIndex > 0)) {
					// When wrapping at a fixed column, the horizontal range is just the wrap
					// column width beyond the visible columns. Line contents are not measured.
					int offset = Math.Max(0, (displayLines.WordWrapColumnIndex - visibleColumnCount) * syntaxEditor.CharacterWidth);
					horizontalScrollBar.SetData(0, offset, Math.Max(1, Math.Min(syntaxEditor.CharacterWidth, Math.Max(3, textAreaBounds.Width) / 5)), Math.Max(3, textAreaBounds.Width), (offset > 0));
				}
				else {
					// Figure out the maximum line width of the visible display lines
					float maxWidth = 0;
					// Only the visible lines, plus one more when a horizontal bar is shown, are
					// measured. The maximum is never set below the current value, so the view does
					// not jump while scrolling.
					int lastLine = Math.Min(firstVisibleDisplayLineIndex + visibleDisplayLineCount + (showHorizontalScrollBar ? 1 : 0), displayLines.Count - 1);
					for (int lineIndex = firstVisibleDisplayLineIndex; lineIndex <= lastLine; lineIndex++) {
						DisplayLineLayout lineLayout = displayLines.GetLayout(lineIndex);
						maxWidth = (float)Math.Max(maxWidth, lineLayout.EndCharRightX);
					}
					// Ten character widths of slack are allowed after the widest line. For
					// example, a 900-pixel line in an 800-pixel area with 7-pixel characters gives
					// a maximum of 170.
					int max = Math.Max(horizontalScrollBar.Value, (int)maxWidth - textAreaBounds.Width + (10 * syntaxEditor.CharacterWidth));
					horizontalScrollBar.SetData(0, max, Math.Max(1, Math.Min(syntaxEditor.CharacterWidth, Math.Max(3, textAreaBounds.Width) / 5)), Math.Max(3, textAreaBounds.Width), (max > 0));
				}

				// Check for an orientation-specific override of the arrange flag
				if (!blockScrollBarArrange) {
					switch (scrollBarType) {
						case ScrollBarType.Both:
						case ScrollBarType.Horizontal:
							showHorizontalScrollBar = horizontalScrollBar.Enabled;
							break;
						case ScrollBarType.ForcedVertical:
						case ScrollBarType.Vertical:
						case ScrollBarType.None:
							showHorizontalScrollBar = false;
							break;
						default:
							showHorizontalScrollBar = true;
							break;
					}
				}

				// Check for change in scroll bar block visibility
				bool areBothVisible = showHorizontalScrollBar && showVerticalScrollBar && ((!isPrintView));
				if (scrollBarBlock.Visible != areBothVisible) {
					scrollBarBlock.Visible = areBothVisible;
					InvalidateCore(scrollBarBlock.Bounds);
				}

				// Check for change in split button visibility
				bool hasVSplitDragButton = HasVerticalSplitDragButton;
				if (verticalSplitButton.Visible != hasVSplitDragButton) {
					verticalSplitButton.Visible = hasVSplitDragButton;
					InvalidateCore(verticalSplitButton.Bounds);
				}

				// Check for change in horizontal scroll bar visible
				if (horizontalScrollBar.Visible != showHorizontalScrollBar) {
					horizontalScrollBar.Visible = showHorizontalScrollBar;
					foreach (WinUICore.IUIElement uiElement in ((ComponentModel.ILogicalTreeNode)this).Children) {
						if (uiElement is EditorViewButtonLink) {
							Sides sides = ((EditorViewButtonLink)uiElement).Location;
							if ((sides == Sides.Right) || (sides == Sides.Left))
								((EditorViewButtonLink)uiElement).Visible = showHorizontalScrollBar && (!isPrintView);
						}
					}

					// Check for arrange
					if (!blockScrollBarArrange) {
						blockScrollBarArrange = true;
						this.Arrange(this.Bounds);
						blockScrollBarArrange = false;
					}
				}
			}

			if (updateVertical && verticalScrollBar != null) {
				// Update the maximum
				int pageSize = Math.Max(3, textAreaBounds.Height / this.DisplayLineHeight - 1);
				// With ScrollPastDocumentEnd the last line can be scrolled to the top. Otherwise
				// the maximum keeps a full page of lines visible.
				verticalScrollBar.SetData(0, Math.Max(0, displayLines.Count - (syntaxEditor.ScrollPastDocumentEnd ? 1 : visibleDisplayLineCount)), verticalScrollBar.SmallChange, pageSize, (firstVisibleDisplayLineIndex > 0) || (displayLines.Count > visibleDisplayLineCount) || syntaxEditor.ScrollPastDocumentEnd);

				// Account for any possible Max overflow suppression
				int newValue = Math.Max(verticalScrollBar.Minimum, Math.Min(VerticalScrollBarMaximum, verticalScrollBar.Value));
				if (newValue != verticalScrollBar.Value) verticalScrollBar.Value = newValue;

				// Check for an orientation-specific override of the arrange flag
				if (!blockScrollBarArrange) {
					switch (scrollBarType) {
						case ScrollBarType.Both:
						case ScrollBarType.Vertical:
							showVerticalScrollBar = verticalScrollBar.Enabled;
							break;
						case ScrollBarType.ForcedHorizontal:
						case ScrollBarType.Horizontal:
						case ScrollBarType.None:
							showVerticalScrollBar = false;
							break;
						default:
							showVerticalScrollBar = true;
							break;
					}
				}

				// Check for change in scroll bar block visibility
				bool areBothVisible = showHorizontalScrollBar && showVerticalScrollBar && ((!isPrintView));
				if (scrollBarBlock.Visible != areBothVisible) {
					scrollBarBlock.Visible = areBothVisible;
					InvalidateCore(scrollBarBlock.Bounds);
				}

				// Check for change in split button visibility
				bool hasHSplitDragButton = HasHorizontalSplitDragButton;
				if (horizontalSplitButton.Visible != hasHSplitDragButton) {
					horizontalSplitButton.Visible = hasHSplitDragButton;
					InvalidateCore(horizontalSplitButton.Bounds);
				}

				// Check for change in vertical scroll bar visible
				if (verticalScrollBar.Visible != showVerticalScrollBar) {
					verticalScrollBar.Visible = showVerticalScrollBar;
					foreach (WinUICore.IUIElement uiElement in ((ComponentModel.ILogicalTreeNode)this).Children) {
						if (uiElement is EditorViewButtonLink) {
							Sides sides = ((EditorViewButtonLink)uiElement).Location;
							if ((sides == Sides.Top) || (sides == Sides.Bottom))
								((EditorViewButtonLink)uiElement).Visible = showVerticalScrollBar && (!isPrintView);
						}
					}

					// Check for arrange
					if (!blockScrollBarArrange) {
						blockScrollBarArrange = true;
						this.Arrange(this.Bounds);
						blockScrollBarArrange = false;
					}
				}
			}
		}
	
		/// <summary>
		/// Updates the scroll bar visibility settings.
		/// </summary>
		internal void UpdateScrollBarsVisible() {
		
			scrollBarType = syntaxEditor.ScrollBarType;
			// Print views and single-line documents never show scroll bars. Wrapping to a column
			// forces the requested bars on. Wrapping to the window removes the horizontal bar.
			if (isPrintView || !syntaxEditor.Document.Multiline)
				scrollBarType = ScrollBarType.None;
			else if ((syntaxEditor.WordWrap != WordWrapType.None))
				if (displayLines.WordWrapColumnIndex > 0) {
					switch (scrollBarType) {
						case ScrollBarType.Both:
							scrollBarType = ScrollBarType.ForcedBoth;
							break;
						case ScrollBarType.Horizontal:
							scrollBarType = ScrollBarType.ForcedHorizontal;
							break;
						case ScrollBarType.Vertical:
							scrollBarType = ScrollBarType.ForcedVertical;
							break;
					}
				}
				else {
					switch (scrollBarType) {
						case ScrollBarType.Both:
						case ScrollBarType.ForcedBoth:
						case ScrollBarType.Vertical:
							scrollBarType = ScrollBarType.ForcedVertical;
							break;
						case ScrollBarType.Horizontal:
						case ScrollBarType.ForcedHorizontal:
							scrollBarType = ScrollBarType.None;
							break;
					}
				}

			UpdateScrollBarMaxes(true, true);
		}

		/// <summary>
		/// Handles arrange core logic to arrange the visual to its children.
		/// </summary>
		protected override void ArrangeCore() {
			// Determine client square
			int borderWidth = syntaxEditor.RendererResolved.EditorViewBorderWidth;
			Rectangle clientRect = this.Bounds;
			clientRect.Inflate(-borderWidth, -borderWidth);

			bool	hasHorizontalScrollBar 	= (horizontalScrollBar != null) && (horizontalScrollBar.Visible);
			bool	hasVerticalScrollBar	= (verticalScrollBar != null) && (verticalScrollBar.Visible);

			int		leftOffset				= clientRect.Left;

			// Division: Indicator
			indicatorMarginBounds = new Rectangle(leftOffset, clientRect.Top, syntaxEditor.IndicatorMarginWidth, clientRect.Height);
			// Only visible margins move leftOffset forward. The bounds are still set, so hit tests
			// against hidden margins are guarded by the visibility flags elsewhere.
			if ((!isPrintView) && (syntaxEditor.IndicatorMarginVisible)) leftOffset += indicatorMarginBounds.Width;

			// Division: Line Number
			lineNumberMarginBounds = new Rectangle(leftOffset, indicatorMarginBounds.Top, Math.Max(syntaxEditor.LineNumberMarginWidth, lineNumberMarginMeasuredWidth), indicatorMarginBounds.Height);
			if ((isPrintView)?(syntaxEditor.PrintSettings.LineNumberMarginVisible):(syntaxEditor.LineNumberMarginVisible)) leftOffset += lineNumberMarginBounds.Width;

			// Division: User
			userMarginBounds = new Rectangle(leftOffset, clientRect.Top, syntaxEditor.UserMarginWidth, clientRect.Height);
			if ((!isPrintView) && (syntaxEditor.UserMarginVisible)) leftOffset += userMarginBounds.Width;

			// Division: Selection Margin
			selectionMarginBounds = new Rectangle(leftOffset, indicatorMarginBounds.Top, syntaxEditor.SelectionMarginWidth, indicatorMarginBounds.Height);
			leftOffset += selectionMarginBounds.Width;

			// Text Area
			textAreaBounds = new Rectangle(leftOffset, indicatorMarginBounds.Top, clientRect.Width - (leftOffset - clientRect.Left) - (hasVerticalScrollBar ? SystemInformation.VerticalScrollBarWidth : 0), clientRect.Height - (hasHorizontalScrollBar ? SystemInformation.HorizontalScrollBarHeight : 0));
			if ((!isPrintView) && (syntaxEditor.WordWrap != WordWrapType.None) && (displayLines.WordWrapColumnIndex > 0)) {
				// When wrapping at a column, the text area is no wider than the column plus one
				// pixel. Any leftover space becomes the word-wrap margin.
				textAreaBounds.Width = Math.Min(displayLines.WordWrapColumnIndex * syntaxEditor.CharacterWidth + 1, textAreaBounds.Width);
				leftOffset += textAreaBounds.Width;

				// See if word-wrap margin needs to be a part of the calculation for this view
				if (textAreaBounds.Right >= (clientRect.Width - (showVerticalScrollBar ? SystemInformation.VerticalScrollBarWidth : 0)))
					wordWrapMarginBounds = Rectangle.Empty;
				else
					wordWrapMarginBounds = new Rectangle(textAreaBounds.Right, indicatorMarginBounds.Top, clientRect.Width - (showVerticalScrollBar ? SystemInformation.VerticalScrollBarWidth : 0) - (leftOffset - clientRect.Left), indicatorMarginBounds.Height);
			}
			else
				wordWrapMarginBounds = Rectangle.Empty;

			// Adjust whole bounds
			indicatorMarginBounds.Height = this.textAreaBounds.Height;
			lineNumberMarginBounds.Height = this.textAreaBounds.Height;
			userMarginBounds.Height = this.textAreaBounds.Height;
			selectionMarginBounds.Height = this.textAreaBounds.Height;
			wordWrapMarginBounds.Height = this.textAreaBounds.Height;
			clientAreaBounds = new Rectangle(indicatorMarginBounds.Left, indicatorMarginBounds.Top, clientRect.Width - (hasVerticalScrollBar ? SystemInformation.VerticalScrollBarWidth : 0), this.textAreaBounds.Height);

			// Update visible column count
			visibleColumnCount = textAreaBounds.Width / syntaxEditor.CharacterWidth;
			// Only whole lines and columns are counted. For example, a height of 100 with 16-pixel
			// lines gives 6 visible lines.
			visibleDisplayLineCount = textAreaBounds.Height / this.DisplayLineHeight;

			// Arrange the scrollbar block that links the horizontal and vertical scroll bars
			scrollBarBlock.Arrange(new Rectangle(clientRect.Right - SystemInformation.VerticalScrollBarWidth, clientRect.Bottom - SystemInformation.HorizontalScrollBarHeight, SystemInformation.VerticalScrollBarWidth, SystemInformation.HorizontalScrollBarHeight));

			// Arrange split buttons
			verticalSplitButton.Arrange(new Rectangle(clientRect.Left, scrollBarBlock.Bounds.Top, SplitButtonWidth, scrollBarBlock.Bounds.Height));
			horizontalSplitButton.Arrange(new Rectangle(scrollBarBlock.Bounds.Left, clientRect.Top, scrollBarBlock.Bounds.Width, SplitButtonWidth));

			// Arrange vertical/horizontal scroll bars
			Rectangle horzScrollArea = new Rectangle(clientRect.Left + (HasVerticalSplitDragButton ? SplitButtonWidth : 0), clientRect.Bottom - SystemInformation.HorizontalScrollBarHeight, clientRect.Width - (HasVerticalSplitDragButton ? SplitButtonWidth : 0) - (hasVerticalScrollBar ? SystemInformation.VerticalScrollBarWidth : 0), SystemInformation.HorizontalScrollBarHeight);
			Rectangle vertScrollArea = new Rectangle(clientRect.Right - SystemInformation.VerticalScrollBarWidth, clientRect.Top + (HasHorizontalSplitDragButton ? SplitButtonWidth : 0), SystemInformation.VerticalScrollBarWidth, clientRect.Height - (hasHorizontalScrollBar ? SystemInformation.HorizontalScrollBarHeight : 0) - (HasHorizontalSplitDragButton ? SplitButtonWidth : 0));

			// Prearrange ButtonLinks (collapse scroll bar regions)
			int topHeight = 0;
			int bottomHeight = 0;
			foreach (WinUICore.IUIElement uiElement in ((ComponentModel.ILogicalTreeNode)this).Children) {
				if (uiElement is EditorViewButtonLink) {
					EditorViewButtonLink buttonLink = (EditorViewButtonLink)uiElement;
					if (buttonLink.Visible) {
						Sides location = buttonLink.Location;
						if (location == Sides.Right)
							horzScrollArea.Width = Math.Max(0, horzScrollArea.Width - buttonLink.DesiredSize.Width);
						else if (location == Sides.Bottom)
							vertScrollArea.Height = Math.Max(0, vertScrollArea.Height - buttonLink.DesiredSize.Height);
					}
				}
			}
			
			// Arrange ButtonLinks
			foreach (WinUICore.IUIElement uiElement in ((ComponentModel.ILogicalTreeNode)this).Children) {
				if (uiElement is EditorViewButtonLink) {
					EditorViewButtonLink buttonLink = (EditorViewButtonLink)uiElement;
					if (buttonLink.Visible) {
						switch (buttonLink.Location) {
							case Sides.Top | Sides.Right:
								break;	// NOP
							case Sides.Left:
								buttonLink.Arrange(new Rectangle(horzScrollArea.Left, horzScrollArea.Top, buttonLink.DesiredSize.Width, horzScrollArea.Height));
								horzScrollArea.X += buttonLink.DesiredSize.Width;
								horzScrollArea.Width = Math.Max(0, horzScrollArea.Width - buttonLink.DesiredSize.Width);
								break;
							case Sides.Right:
								// Right links are placed one after another past the end of the
								// shortened horizontal scroll area. topHeight holds the
								// accumulated width.
								buttonLink.Arrange(new Rectangle(horzScrollArea.Right + topHeight, horzScrollArea.Top, buttonLink.DesiredSize.Width, horzScrollArea.Height));
								topHeight += buttonLink.DesiredSize.Width;
								break;
							case Sides.Top:
								buttonLink.Arrange(new Rectangle(vertScrollArea.Left, vertScrollArea.Top, vertScrollArea.Width, buttonLink.DesiredSize.Height));
								vertScrollArea.Y += buttonLink.DesiredSize.Height;
								vertScrollArea.Height = Math.Max(0, vertScrollArea.Height - buttonLink.DesiredSize.Height);
								break;
							case Sides.Bottom:
								buttonLink.Arrange(new Rectangle(vertScrollArea.Left, vertScrollArea.Bottom + bottomHeight, vertScrollArea.Width, buttonLink.DesiredSize.Height));
								bottomHeight += buttonLink.DesiredSize.Height;
								break;
							default:
								// NOP
								break;
						}
					}
				}
			}

			if (horizontalScrollBar != null) horizontalScrollBar.Arrange(horzScrollArea);
			if (verticalScrollBar != null) verticalScrollBar.Arrange(vertScrollArea);

			// Update scroll bar maxes, because clientRect and textAreaBounds has changed
			UpdateScrollBarMaxes(true, true);

			// Update scroll to ensure visibility if suppression is now removed
			Scroll(Math.Min(firstVisibleDisplayLineIndex, VerticalScrollBarMaximum), Math.Min(firstVisibleX, HorizontalScrollBarMaximum));

			// Update caret position
			UpdateCaretPosition();
		}

		/// <summary>
		/// Removes the character before each caret.
		/// </summary>
		public void Backspace() {
			RaiseEditCommand(new BackspaceCommand());
		}

		/// <summary>
		/// Removes the text between each caret and the start of the previous word.
		/// </summary>
		public void BackspaceToPreviousWord() {
			RaiseEditCommand(new BackspaceToPreviousWordCommand());
		}

		/// <summary>
		/// Gets a reference to the <see cref="BracketHighlighting"/> that manages bracket highlighting in this editor.
		/// </summary>
		/// <value>A reference to the <see cref="BracketHighlighting"/> that manages bracket highlighting in this editor.</value>
		public BracketHighlighting BracketHighlighting {
			get { return bracketHighlighting; }
		}

		/// <summary>
		/// Gets a value indicating whether the selection can be deleted.
		/// </summary>
		/// <value><b>True</b> if it can be deleted; otherwise, <b>false</b>.</value>
		public bool CanDelete {
			get { return ((!selection.IsZeroLength) || (selection.EndOffset < syntaxEditor.Document.Length)) && (!selection.IsReadOnly); }
		}

		/// <summary>
		/// Gets a value indicating whether the clipboard data can be pasted.
		/// </summary>
		/// <value><b>True</b> if it can be pasted; otherwise, <b>false</b>.</value>
		public bool CanPaste {
			get {
				// Check for undesirable read-only
				if (selection.IsReadOnly) return false;

				// Get the data object from the clipboard
				System.Windows.Forms.IDataObject dataObject = null;
				// Reading the clipboard can fail while another process holds it open, so the read
				// is retried once before giving up.
				try { dataObject = System.Windows.Forms.Clipboard.GetDataObject(); } catch { try { dataObject = System.Windows.Forms.Clipboard.GetDataObject(); } catch { return false; } }
				if (dataObject == null) return false;

				// Get logical data
				string logicalData = null;
				if (dataObject.GetDataPresent(System.Windows.Forms.DataFormats.UnicodeText, false))
					logicalData = dataObject.GetData(System.Windows.Forms.DataFormats.UnicodeText, false) as string;
				else if (dataObject.GetDataPresent(System.Windows.Forms.DataFormats.Text, false))
					logicalData = dataObject.GetData(System.Windows.Forms.DataFormats.Text, false) as string;

				// Check if pasting is approved by the editor's PasteDragDrop event
				PasteDragDropEventArgs e = new PasteDragDropEventArgs(PasteDragDropSource.CanPaste, dataObject, logicalData);
				syntaxEditor.OnPasteDragDrop(e);
				// The PasteDragDrop handler decides whether pasting is possible: it is allowed
				// only when the handler leaves non-null text.
				return (e.Text != null);
			}
		}

		/// <summary>
		/// Gets a value indicating that mouse capture should be applied when the mouse is pressed.
		/// </summary>
		protected override bool CaptureMouseWhenPressed {
			get { return true; }
		}

		/// <summary>
		/// Modifies the selection to use the specified character casing.
		/// </summary>
		/// <param name="casing">A <see cref="CharacterCasing"/> to change the selection to.</param>
		public void ChangeCharacterCasing(CharacterCasing casing) {
			RaiseEditCommand(new ChangeCharacterCasingCommand(casing));
		}

		/// <summary>
		/// Comments the selected lines based on the current selection using the comment text for the current language.
		/// </summary>
		public void CommentLines() {
			RaiseEditCommand(new CommentLinesCommand());
		}

		/// <summary>
		/// Comments the selected lines based on the current selection using the specified comment text.
		/// </summary>
		public void CommentLines(string commentText) {
			RaiseEditCommand(new CommentLinesCommand(commentText));
		}

		/// <summary>
		/// Converts the spaces in the selection to tabs where appropriate given the current tab size.
		/// </summary>
		public void ConvertSpacesToTabs() {
			RaiseEditCommand(new ConvertSpacesToTabsCommand());
		}

		/// <summary>
		/// Converts the tabs in the selection to spaces where appropriate given the current tab size.
		/// </summary>
		public void ConvertTabsToSpaces() {
			RaiseEditCommand(new ConvertTabsToSpacesCommand());
		}

		/// <summary>
		/// Copies the current selection to the clipboard without removing it.
		/// </summary>
		public void CopyToClipboard() {
			RaiseEditCommand(new CopyToClipboardCommand());
		}

		/// <summary>
		/// Copies the current selection to the clipboard without removing it and appends it to the end of any current content.
		/// </summary>
		public void CopyAndAppendToClipboard() {
			RaiseEditCommand(new CopyToClipboardCommand(true));
		}

		/// <summary>
		/// Creates the collection that will hold child items.
		/// </summary>
		/// <returns>The child items collection.</returns>
		protected override IList CreateChildren() {
			return new WinUICore.UIElementCollection(this);
		}

		/// <summary>
		/// Creates and returns a new <see cref="OutliningNode"/> based on the current selection.
		/// </summary>
		/// <param name="parseData">The <b>IOutliningNodeParseData</b> to associate with the new <b>OutliningNode</b>.</param>
		public OutliningNode CreateOutliningNodeFromSelection(IOutliningNodeParseData parseData) {

			// Exclude a trailing line feed from the selection range
			int endOffset = selection.LastOffset;
			// A trailing line feed is excluded so that the outlining node ends on the last
			// selected line instead of the next one.
			if ((endOffset > 0) && (syntaxEditor.Document[endOffset - 1] == '\n')) endOffset -= 1;

			// Create the node
			return syntaxEditor.Document.Outlining.Add(parseData, selection.FirstOffset, endOffset);
		}

		/// <summary>
		/// Gets the <see cref="DisplayLine"/> for the last active caret.
		/// </summary>
		/// <value>The <see cref="DisplayLine"/> for the last active caret.</value>
		public DisplayLine CurrentDisplayLine {
			get { return displayLines[selection.EndEditPosition.Line];	}
		}

		/// <summary>
		/// Gets the <see cref="DocumentLine"/> for the last active caret.
		/// </summary>
		/// <value>The <see cref="DocumentLine"/> for the last active caret.</value>
		public DocumentLine CurrentDocumentLine {
			get { return syntaxEditor.Document.Lines[selection.EndDocumentPosition.Line]; }
		}

		/// <summary>
		/// Cuts the current line to the clipboard.
		/// </summary>
		public void CutLineToClipboard() {
			RaiseEditCommand(new CutLineToClipboardCommand());
		}

		/// <summary>
		/// Cuts the current selection to the clipboard and removes it.
		/// </summary>
		public void CutToClipboard() {
			RaiseEditCommand(new CutToClipboardCommand());
		}

		/// <summary>
		/// Cuts the current selection to the clipboard, removes it, and appends it to the end of any current content.
		/// </summary>
		public void CutAndAppendToClipboard() {
			RaiseEditCommand(new CutToClipboardCommand(true));
		}

		/// <summary>
		/// Requests that the selection be deleted.
		/// </summary>
		public void Delete() {
			RaiseEditCommand(new DeleteCommand());
		}

		/// <summary>
		/// Deletes blank lines around each caret in the editor.
		/// </summary>
		public void DeleteBlankLines() {
			RaiseEditCommand(new DeleteBlankLinesCommand());
		}

		/// <summary>
		/// Deletes all whitespace before and after the caret on the current line.
		/// </summary>
		public void DeleteHorizontalWhitespace() {
			RaiseEditCommand(new DeleteHorizontalWhitespaceCommand());
		}

		/// <summary>
		/// Deletes the current line.
		/// </summary>
		public void DeleteLine() {
			RaiseEditCommand(new DeleteLineCommand());
		}

		/// <summary>
		/// Deletes the selected text.
		/// </summary>
		/// <param name="type">The type of document modification being done.</param>
		/// <returns><b>True</b> if successful; otherwise <b>false</b>.</returns>
		public bool DeleteSelectedText(DocumentModificationType type) {
			return DeleteSelectedText(type, DocumentModificationOptions.None);
		}

		/// <summary>
		/// Deletes the selected text.
		/// </summary>
		/// <param name="type">The type of document modification being done.</param>
		/// <param name="options">A bit mask combination of one or more <see cref="DocumentModificationOptions"/> values.</param>
		/// <returns><b>True</b> if successful; otherwise <b>false</b>.</returns>
		public bool DeleteSelectedText(DocumentModificationType type, DocumentModificationOptions options) {
			return BasicReplaceSelectedText(type, string.Empty, options, null);
		}

		/// <summary>
		/// Removes all of the text between each caret and the end of the line each caret is on.
		/// </summary>
		public void DeleteToLineEnd() {
			RaiseEditCommand(new DeleteToLineEndCommand());
		}

		/// <summary>
		/// Removes all of the text between each caret and the start of the line each caret is on.
		/// </summary>
		public void DeleteToLineStart() {
			RaiseEditCommand(new DeleteToLineStartCommand());
		}

		/// <summary>
		/// Removes the text between each caret and the start of the next word.
		/// </summary>
		public void DeleteToNextWord() {
			RaiseEditCommand(new DeleteToNextWordCommand());
		}

		/// <summary>
		/// Gets a value indicating the height of each display line, which is the normal textual height plus any additional white space specified before and after the string.
		/// </summary>
		/// <value>A value indicating the height of each display line, which is the normal textual height plus any additional white space specified before and after the string.</value>
		public int DisplayLineHeight {
			get { return syntaxEditor.RenderingCache.DisplayLineHeightResolved; }
		}

		/// <summary>
		/// Gets a read-only reference to the <see cref="DisplayLineCollection"/> for this view.
		/// </summary>
		/// <value>A read-only reference to the <see cref="DisplayLineCollection"/> for this view.</value>
		public DisplayLineCollection DisplayLines {
			get { return displayLines; }
		}

		/// <summary>
		/// Releases the unmanaged resources used by the UIElement and optionally releases the managed resources.
		/// </summary>
		/// <param name="disposing"><b>True</b> to release both managed and unmanaged resources; <b>false</b> to release only unmanaged resources.</param>
		protected override void Dispose(bool disposing) {
			if (disposing) {
				// Check for elements only used on main view
				if (!isPrintView) {

					// Unregister from the caret
					if ((syntaxEditor != null) && (syntaxEditor.Caret != null)) syntaxEditor.Caret.Paint -= this.caret_Paint;
			
					// Unregister from scroll bar events and release the scroll bars
					if (horizontalScrollBar != null) {
						horizontalScrollBar.MouseDown -= new MouseEventHandler(scrollBar_MouseDown);
						horizontalScrollBar.ValueChanged -= new EventHandler(hScrollBar_ValueChanged);
						// The shared scroll bars are only hidden, not disposed, because they are
						// obtained from the editor.
						if (disposing) horizontalScrollBar.Visible = false;
						horizontalScrollBar = null;
					}
					if (verticalScrollBar != null) {
						verticalScrollBar.MouseDown -= new MouseEventHandler(scrollBar_MouseDown);
						verticalScrollBar.ThumbScrolled -= new EventHandler(vScrollBar_ThumbScrolled);
						verticalScrollBar.ThumbScrolling -= new EventHandler(vScrollBar_ThumbScrolling);
						verticalScrollBar.ValueChanged -= new EventHandler(vScrollBar_ValueChanged);
						if (disposing) verticalScrollBar.Visible = false;
						verticalScrollBar = null;
					}
				}

				// Make sure we scrub these
				syntaxEditor = null;
				findReplace = null;
				bracketHighlighting = null;

				// Selection
				if (selection != null) {
					selection.SelectionChanged -= new SelectionEventHandler(selection_SelectionChanged);
					selection = null;
				}
			}
			
			base.Dispose (disposing);
		}

		/// <summary>
		/// Duplicates the current line.
		/// </summary>
		public void DuplicateLine() {
			RaiseEditCommand(new DuplicateLineCommand());
		}

		/// <summary>
		/// Ensures that the specified offset is visible.
		/// </summary>
		public void EnsureVisible(int offset, bool expandOutlining) {
			if (expandOutlining) {
				switch (syntaxEditor.Document.Outlining.Mode) {
					case OutliningMode.Manual:
					case OutliningMode.Automatic:
						syntaxEditor.Document.EnsureTextRangeExpanded(new TextRange(offset, offset));
						break;
				}
			}

			EnsureVisible(OffsetToPosition(offset));
		}

		/// <summary>
		/// Returns the text offset of the end character of the word at the <see cref="Selection.EndOffset"/>.
		/// </summary>
		/// <returns>The text offset of the end character of the word at the <see cref="Selection.EndOffset"/>.</returns>
		public int FindCurrentWordEnd() {
			return this.syntaxEditor.Document.Language.WordBreakFinder.FindCurrentWordEnd(this.syntaxEditor.Document, selection.EndOffset);
		}

		/// <summary>
		/// Returns the text offset of the start character of the word at the <see cref="Selection.EndOffset"/>.
		/// </summary>
		/// <returns>The text offset of the start character of the word at the <see cref="Selection.EndOffset"/>.</returns>
		public int FindCurrentWordStart() {
			return this.syntaxEditor.Document.Language.WordBreakFinder.FindCurrentWordStart(this.syntaxEditor.Document, selection.EndOffset);
		}

		/// <summary>
		/// Returns the first <see cref="LineIndicator"/> that is located after the line of the
		/// last selection offset and that has the specified name.
		/// </summary>
		public LineIndicator FindNextLineIndicator(string name) {
			int currentDocumentLineIndex = syntaxEditor.Document.Lines.IndexOf(selection.LastOffset);
			return syntaxEditor.Document.FindNextLineIndicatorCore(currentDocumentLineIndex, name, false);
		}

		/// <summary>
		/// Returns the first <see cref="SpanIndicator"/> belonging to the specified <see cref="SpanIndicatorLayer"/> that is
		/// located immediately after the last selection end offset that has the specified name.
		/// </summary>
		public SpanIndicator FindNextSpanIndicator(SpanIndicatorLayer layer, string name) {
			return syntaxEditor.Document.FindNextSpanIndicatorCore(layer, selection.LastOffset, name, false);
		}

		/// <summary>
		/// Returns the text offset of the start character of the next word after the <see cref="Selection.EndOffset"/>.
		/// </summary>
		/// <returns>The text offset of the start character of the next word after the <see cref="Selection.EndOffset"/>.</returns>
		public int FindNextWordStart() {
			return this.syntaxEditor.Document.Language.WordBreakFinder.FindNextWordStart(this.syntaxEditor.Document, selection.EndOffset);
		}

		/// <summary>
		/// Returns the first <see cref="LineIndicator"/> that is located before the line of the
		/// first selection offset and that has the specified name.
		/// </summary>
		public LineIndicator FindPreviousLineIndicator(string name) {
			int currentDocumentLineIndex = syntaxEditor.Document.Lines.IndexOf(selection.FirstOffset);
			return syntaxEditor.Document.FindPreviousLineIndicatorCore(currentDocumentLineIndex, name, false);
		}

		/// <summary>
		/// Returns the first <see cref="SpanIndicator"/> belonging to the specified <see cref="SpanIndicatorLayer"/> that is
		/// located immediately before the last selection start offset that has the specified name.
		/// </summary>
		public SpanIndicator FindPreviousSpanIndicator(SpanIndicatorLayer layer, string name) {
			return syntaxEditor.Document.FindPreviousSpanIndicatorCore(layer, selection.FirstOffset, name, false);
		}

		/// <summary>
		/// Returns the text offset of the start character of the previous word before the <see cref="Selection.EndOffset"/>.
		/// </summary>
		/// <returns>The text offset of the start character of the previous word before the <see cref="Selection.EndOffset"/>.</returns>
		public int FindPreviousWordStart() {
			return this.syntaxEditor.Document.Language.WordBreakFinder.FindPreviousWordStart(this.syntaxEditor.Document, selection.EndOffset);
		}

		/// <summary>
		/// Gets a reference to the <see cref="EditorViewFindReplace"/> to perform find and replace operations associated with this view.
		/// </summary>
		/// <value>A reference to the <see cref="EditorViewFindReplace"/>.</value>
		public EditorViewFindReplace FindReplace {
			get { return findReplace; }
		}

		/// <summary>
		/// Gets or sets the index into the collection of display lines that represents the visible display line at the top of the control.
		/// </summary>
		/// <value>The index into the collection of display lines that represents the visible display line at the top of the control.</value>
		public int FirstVisibleDisplayLineIndex {
			get { return firstVisibleDisplayLineIndex; }
			set { ScrollVScrollBarTo(value); }
		}

		/// <summary>
		/// Gets or sets the first visible x location.
		/// </summary>
		/// <value>A <see cref="Int32"/> indicating the first visible x location.</value>
		public int FirstVisibleX {
			get { return firstVisibleX; }
			set { ScrollHScrollBarTo(value); }
		}

		/// <summary>
		/// Forces the <see cref="EditorView"/> to receive focus.
		/// </summary>
		public void Focus() {
			if (syntaxEditor.SelectedView != this)
				syntaxEditor.ChangeView(this);
		}

		/// <summary>
		/// Gets the bounds of a given character at the specified offset.
		/// </summary>
		public Rectangle GetCharacterBounds(int offset) {
			return GetCharacterBounds(OffsetToPosition(offset));
		}

		/// <summary>
		/// Gets the bounds of a given character at the specified edit position.
		/// </summary>
		public Rectangle GetCharacterBounds(EditPosition position) {
			DisplayLineLayout layout = displayLines.GetLayout(position.Line);
			Rectangle displayLineBounds = GetDisplayLineBounds(position.Line);
			return new Rectangle(this.TextStartX + layout[position.Character].Left, displayLineBounds.Top, (int)layout[position.Character].Width, displayLineBounds.Height);
		}

		/// <summary>
		/// Gets the column at the specified offset.
		/// </summary>
		/// <returns>The zero-based index of the column.</returns>
		/// <remarks>This method will adjust taking into account any tab stops.</remarks>
		public int GetCharacterColumn(int offset) {
			return GetCharacterColumn(OffsetToPosition(offset));
		}

		/// <summary>
		/// Gets the column at the specified edit position.
		/// </summary>
		/// <returns>The zero-based index of the column.</returns>
		/// <remarks>This method will adjust taking into account any tab stops.</remarks>
		public int GetCharacterColumn(EditPosition editPosition) {
			DisplayLineLayout lineLayout = displayLines.GetLayout(editPosition.Line);
			int column = 0;
			// Tabs advance to the next tab stop, and virtual characters past the line end add one
			// column each. For example, "a\tb" with TabSize 4 puts 'b' at column 4.
			for (int i = 0, count = Math.Min(editPosition.Character, lineLayout.Count); i < count; i++) {
				if (syntaxEditor.Document[lineLayout[i].Offset] == '\t')
					column += syntaxEditor.Document.TabSize - (column % syntaxEditor.Document.TabSize);
				else
					column += 1;
			}
			if (editPosition.Character >= lineLayout.Count)
				column += editPosition.Character - lineLayout.Count;

			return column;
		}

		/// <summary>
		/// Returns the <see cref="SyntaxLanguage"/> associated with the token at the caret.
		/// </summary>
		/// <returns>The <see cref="SyntaxLanguage"/> associated with the token at the caret.</returns>
		public SyntaxLanguage GetCurrentLanguageForContext() {
			// Create a text stream at the current end offset
			TextStream textStream = syntaxEditor.Document.GetTextStream(selection.EndOffset);
			// At offset 0 there is no earlier token, so the document language is used.
			if (textStream.Offset == 0)
				return syntaxEditor.Document.Language;

			// Use the previous token unless the current one starts a language
			if ((textStream.IsAtTokenStart) && (!textStream.Token.HasFlag(LexicalParseFlags.LanguageStart)))
				textStream.GoToPreviousToken();

			SyntaxLanguage language = textStream.Token.Language;
			if (language == null)
				language = syntaxEditor.Document.Language;

			return language;
		}

		/// <summary>
		/// Gets the <see cref="IToken"/> located at or containing the active offset position within the document.
		/// </summary>
		/// <returns>The <see cref="IToken"/> located at or containing the active offset position within the document.</returns>
		public IToken GetCurrentToken() {
			return syntaxEditor.Document.Tokens.GetTokenAtOffset(selection.EndOffset);
		}

		/// <summary>
		/// Gets the text of the current word the caret is located in or just before.
		/// </summary>
		/// <returns>The text of the word containing the caret offset.</returns>
		public string GetCurrentWordText() {
			return this.syntaxEditor.Document.GetSubstring(this.GetCurrentWordTextRange());
		}

		/// <summary>
		/// Gets the text offset range of the current word the caret is located in or just before.
		/// </summary>
		/// <returns>The text offset range of the word containing the caret offset.</returns>
		public TextRange GetCurrentWordTextRange() {
			return this.syntaxEditor.Document.GetWordTextRange(selection.EndOffset);
		}

		/// <summary>
		/// Gets the appropriate cursor for translating a requested x,y coordinate.
		/// </summary>
		/// <param name="point">The <see cref="Point"/> containing the x,y coordinate to translate.</param>
		public override Cursor GetCursor(Point point) {
			if (hasFocus) {
				if (findReplace.IncrementalSearch.Active) {
					if (clientAreaBounds.Contains(point)) {
						if (findReplace.IncrementalSearch.SearchUp) {
							return syntaxEditor.IncrementalSearchBackwardCursor;
						}
						return syntaxEditor.IncrementalSearchForwardCursor;
					}
					return null;
				}
			}

			switch (selectionState) {
				case SelectionState.SelectingContinuousStreamCharacters:
				case SelectionState.SelectingContinuousStreamWords:
				case SelectionState.SelectingBlockCharacters:
				case SelectionState.SelectingBlockWords:
					return Cursors.IBeam;
				case SelectionState.Panning:
					if (point.Y < panningIndicatorBounds.Top)
						return Cursors.PanNorth;
					else if (point.Y >= panningIndicatorBounds.Bottom)
						return Cursors.PanSouth;
					else
						return Cursors.NoMoveVert;
			}

			// Lock multi-threaded access
			lock (syntaxEditor.SyncRoot) {
			
				if (textAreaBounds.Contains(point)) {
					EditPosition editPosition = LocationToPosition(point, LocationToPositionAlgorithm.Block);

					switch (selectionState) {
						case SelectionState.None:
							if ((syntaxEditor.AllowDrag) && (selection.Contains(editPosition))) {
								return Cursors.Arrow;
							}
							break;
						case SelectionState.DragDropReady:
							return Cursors.Arrow;
					}

					// Get current token
					IToken token = syntaxEditor.Document.Tokens.GetTokenAtOffset(PositionToOffset(editPosition));
					HighlightingStyle style = syntaxEditor.Document.Language.GetHighlightingStyleInternal(token);
					if (style.Cursor != null) {
						WinUICore.Input.ModifierKeys styleModifiers = style.CursorModifierKeys;
						WinUICore.Input.ModifierKeys currentModifiers = WinUICore.Commands.CommandLinkCollection.GetCurrentModifierKeys();
						if ((currentModifiers & styleModifiers) == currentModifiers)
							return style.Cursor;
					}

					return Cursors.IBeam;
				}
				else if (
					((syntaxEditor.LineNumberMarginVisible) && (lineNumberMarginBounds.Contains(point))) ||
					((syntaxEditor.UserMarginVisible) && (userMarginBounds.Contains(point))) ||
					(selectionMarginBounds.Contains(point))) {
					EditPosition editPosition = LocationToPosition(point, LocationToPositionAlgorithm.BestFit);
					// Check for an outlining node indicator
					if (HitTestForOutliningNodeIndicatorBox(editPosition.Line, point.X) != DisplayLineOutliningState.None)
						return Cursors.Arrow;
					else			
						return syntaxEditor.ReverseArrowCursor;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the rectangle area of the specified display line in the view.
		/// </summary>
		public Rectangle GetDisplayLineBounds(int displayLineIndex) {
			int displayLineHeight = this.DisplayLineHeight;
			int displayLineTop = textAreaBounds.Top + topLineOffset + ((displayLineIndex - firstVisibleDisplayLineIndex) * displayLineHeight);
			// Bounds are computed from the first visible line and can lie above or below the view
			// for lines that are not visible.
			return new Rectangle(this.Bounds.Left, displayLineTop, this.Bounds.Width, displayLineHeight);
		}

		/// <summary>
		/// Returns the index of the <see cref="DisplayLine"/> containing the specified y-coordinate.
		/// </summary>
		/// <param name="y">The y-coordinate to get the index of the containing <see cref="DisplayLine"/>.</param>
		/// <param name="algorithm">The type of algorithm to use in the resolution.</param>
		/// <returns>The index of the <see cref="DisplayLine"/> containing the specified y-coordinate.</returns>
		public int GetDisplayLineIndexFromYLocation(int y, LocationToPositionAlgorithm algorithm) {
			// Convert y to display line index
			int displayLineIndex = this.firstVisibleDisplayLineIndex + ((y - (textAreaBounds.Top + topLineOffset)) / this.DisplayLineHeight);

			// Validate displayLineIndex
			if (algorithm == LocationToPositionAlgorithm.Absolute) {
				// The Absolute algorithm returns -1 for lines outside the document. The other
				// algorithms clamp to the first or last line.
				if ((displayLineIndex < 0) || ((!syntaxEditor.VirtualSpaceAtDocumentEndEnabled) && (displayLineIndex >= displayLines.Count))) displayLineIndex = -1;
			}
			else {
				if (displayLineIndex < 0)
					displayLineIndex = 0;
				else if ((!syntaxEditor.VirtualSpaceAtDocumentEndEnabled) && (displayLineIndex >= displayLines.Count))
					displayLineIndex = displayLines.Count - 1;
			}

			return displayLineIndex;
		}

		/// <summary>
		/// Returns the <see cref="IToken"/> located immediately before the current end offset.
		/// </summary>
		/// <returns>The <see cref="IToken"/> located immediately before the current end offset.</returns>
		public IToken GetPreviousToken() {
			int index = syntaxEditor.Document.Tokens.IndexOf(selection.EndOffset);
			if (index == 0)
				return null;
			else
				return syntaxEditor.Document.Tokens[index-1];
		}

		/// <summary>
		/// Returns a <see cref="TextStatistics"/> object containing details about the text statistics of the current selection.
		/// </summary>
		/// <returns>A <see cref="TextStatistics"/> object containing details about the text statistics of the current selection.</returns>
		public TextStatistics GetTextStatisticsForSelectedText() {
			TextStatistics statistics = syntaxEditor.Document.Language.TextStatistics;

			// Calculate the selection's text statistics
			if (statistics != null) {
				if (selection.Mode == SelectionModes.Block)
					statistics.CalculateStatistics(this.SelectedText);
				else
					statistics.CalculateStatistics(syntaxEditor.Document, selection.TextRange);
			}

			return statistics;
		}

		/// <summary>
		/// Moves the current selection to the specified document line index.
		/// </summary>
		public void GoToLine(int documentLineIndex) {
			GoToLine(documentLineIndex, -1);
		}

		/// <summary>
		/// Moves the current selection to the specified document line index, and scrolls to position the line
		/// the specified number of display lines below the top of the editor.
		/// </summary>
		public void GoToLine(int documentLineIndex, int displayLinesAbove) {
			int offset = syntaxEditor.Document.Lines[documentLineIndex].StartOffset;
			syntaxEditor.Document.EnsureTextRangeExpanded(new TextRange(offset, offset));
			selection.StartOffset = offset;
			if (displayLinesAbove >= 0)
				this.FirstVisibleDisplayLineIndex = this.displayLines.IndexOf(offset) - displayLinesAbove;
			else
				this.ScrollToCaret();
		}

		/// <summary>
		/// Moves the current selection to the location of the next <see cref="LineIndicator"/>
		/// that has the specified name.
		/// </summary>
		public void GotoNextLineIndicator(string name) {
			LineIndicator lineIndicator = FindNextLineIndicator(name);
			if (lineIndicator != null) GoToLine(lineIndicator.DocumentLineIndex);
		}

		/// <summary>
		/// Moves the current selection to the location of the next <see cref="SpanIndicator"/> belonging to the
		/// specified <see cref="SpanIndicatorLayer"/> that is located immediately after the last selection
		/// end offset that has the specified name.
		/// </summary>
		public void GotoNextSpanIndicator(SpanIndicatorLayer layer, string name) {
			SpanIndicator spanIndicator = FindNextSpanIndicator(layer, name);
			if (spanIndicator != null) selection.SelectRange(spanIndicator.TextRange);
		}

		/// <summary>
		/// Moves the current selection to the location of the previous <see cref="LineIndicator"/>
		/// that has the specified name.
		/// </summary>
		public void GotoPreviousLineIndicator(string name) {
			LineIndicator lineIndicator = FindPreviousLineIndicator(name);
			if (lineIndicator != null) GoToLine(lineIndicator.DocumentLineIndex);
		}

		/// <summary>
		/// Moves the current selection to the location of the previous <see cref="SpanIndicator"/> belonging to
		/// the specified <see cref="SpanIndicatorLayer"/> that is located immediately before the last selection
		/// start offset that has the specified name.
		/// </summary>
		public void GotoPreviousSpanIndicator(SpanIndicatorLayer layer, string name) {
			SpanIndicator spanIndicator = FindPreviousSpanIndicator(layer, name);
			if (spanIndicator != null) selection.SelectRange(spanIndicator.TextRange);
		}

		/// <summary>
		/// Gets a value indicating whether this view has focus.
		/// </summary>
		/// <value><b>True</b> if this view has focus; otherwise, <b>false</b>.</value>
		public bool HasFocus {
			get { return hasFocus; }
		}

		/// <summary>
		/// Gets the horizontal scroll bar maximum.
		/// </summary>
		/// <returns>The horizontal scroll bar maximum if it exists; otherwise, zero.</returns>
		public int HorizontalScrollBarMaximum {
			get {
				if (horizontalScrollBar == null)
					return 0;
				else if (!IsEditPositionVirtual(selection.EndEditPosition, true))
					return horizontalScrollBar.Maximum;
				else {
					DisplayLineLayout lineLayout = displayLines.GetLayout(selection.EndEditPosition.Line);
					// A caret in virtual space can lie past the normal maximum, so the range is
					// extended to the caret's right edge plus 10 characters.
					return Math.Max(horizontalScrollBar.Maximum, lineLayout[selection.EndEditPosition.Character].Right - this.textAreaBounds.Width + (10 * syntaxEditor.CharacterWidth));
				}
			}
		}

		/// <summary>
		/// Gets whether the horizontal scrollbar is visible.
		/// </summary>
		/// <value>true if the horizontal scrollbar is visible, false otherwise.</value>
		public bool HorizontalScrollbarVisible {
			get { return showHorizontalScrollBar; }
		}

		/// <summary>
		/// Indents the caret or each selected line one place.
		/// </summary>
		public void Indent() {
			RaiseEditCommand(new IndentCommand());
		}

		/// <summary>
		/// Gets a <see cref="System.Drawing.Rectangle"/> indicating the bounds of the indicator margin.
		/// </summary>
		/// <value>A <see cref="System.Drawing.Rectangle"/> indicating the bounds of the indicator margin.</value>
		public Rectangle IndicatorMarginBounds {
			get { return indicatorMarginBounds; }
		}

		/// <summary>
		/// Inserts the text from a file at the position of each caret in the <see cref="EditorView"/>.
		/// </summary>
		/// <param name="path">The path to the file to insert.</param>
		public void InsertFile(string path) {
			System.IO.StreamReader reader = new System.IO.StreamReader(path);
			string text = reader.ReadToEnd();
			reader.Close();
			ReplaceSelectedText(DocumentModificationType.InsertFile, text, DocumentModificationOptions.CheckReadOnly);
		}
		
		/// <summary>
		/// Inserts a hard line break at the caret or replaces each selection with a hard line break.
		/// </summary>
		public void InsertLineBreak() {
			RaiseEditCommand(new InsertLineBreakCommand());
		}

		/// <summary>
		/// Inserts the specified pre- and post-text around the selected text with a <see cref="DocumentModificationType"/> of <see cref="DocumentModificationType.Typing"/>.
		/// </summary>
		/// <param name="preText">The text that should be inserted before the selection.</param>
		/// <param name="postText">The text that should be inserted after the selection.</param>
		/// <returns><b>True</b> if successful; otherwise <b>false</b>.</returns>
		public bool InsertSurroundingText(string preText, string postText) {
			return InsertSurroundingText(DocumentModificationType.Typing, preText, postText, false);
		}

		/// <summary>
		/// Inserts the specified pre- and post-text around the selected text with the specified <see cref="DocumentModificationType"/>.
		/// </summary>
		/// <param name="type">The type of document modification being done.</param>
		/// <param name="preText">The text that should be inserted before the selection.</param>
		/// <param name="postText">The text that should be inserted after the selection.</param>
		/// <returns><b>True</b> if successful; otherwise <b>false</b>.</returns>
		public bool InsertSurroundingText(DocumentModificationType type, string preText, string postText) {
			return InsertSurroundingText(type, preText, postText, false);
		}

		/// <summary>
		/// Inserts the specified pre- and post-text around the selected text with the specified <see cref="DocumentModificationType"/>, and optionally reselects the text.
		/// </summary>
		/// <param name="type">The type of document modification being done.</param>
		/// <param name="preText">The text that should be inserted before the selection.</param>
		/// <param name="postText">The text that should be inserted after the selection.</param>
		/// <param name="reselect"><b>True</b> to reselect the originally selected text; otherwise <b>false</b>.</param>
		/// <returns><b>True</b> if successful; otherwise <b>false</b>.</returns>
		public bool InsertSurroundingText(DocumentModificationType type, string preText, string postText, bool reselect) {
			int selectionLength = selection.Length;
			try {
				selection.SuspendEvents();
				string insertionText = preText + SelectedText + postText;
				if (ReplaceSelectedText(type, insertionText, DocumentModificationOptions.CheckReadOnly)) {
					if (reselect)
						selection.SelectRange(selection.EndOffset - postText.Length - selectionLength, selectionLength);
					else
						selection.StartOffset = selection.EndOffset - postText.Length;
					return true;
				}
			}
			finally {
				selection.ResumeEvents();
			}
			return false;
		}

		/// <summary>
		/// Invalidates the specified <see cref="DisplayLine"/> in the view.
		/// </summary>
		/// <param name="displayLineIndex">The index of the display line to invalidate.</param>
		public void InvalidateDisplayLine(int displayLineIndex) {
			if (displayLineIndex >= 0) {
				Rectangle lineRect = GetDisplayLineBounds(displayLineIndex);
				lineRect = Rectangle.Intersect(this.Bounds, lineRect);
				if (!lineRect.IsEmpty) base.Invalidate(lineRect);
			}
		}

		/// <summary>
		/// Forces the user margin to be refreshed.
		/// </summary>
		/// <param name="displayLineIndex">The index of the display line to invalidate, or -1 to invalidate the entire user margin.</param>
		public void InvalidateUserMargin(int displayLineIndex) {
			if (!syntaxEditor.UserMarginVisible) return;
			if (displayLineIndex == -1) {
				base.Invalidate(userMarginBounds);
			}
			else {
				Rectangle lineRect = Rectangle.Intersect(GetDisplayLineBounds(displayLineIndex), userMarginBounds);
				if (!lineRect.IsEmpty) base.Invalidate(lineRect);
			}
		}

		/// <summary>
		/// Forces the indicator margin to be refreshed.
		/// </summary>
		public void InvalidateIndicatorMargin() {
			if ((!syntaxEditor.IndicatorMarginVisible) || (indicatorMarginBounds.IsEmpty)) return;
			base.Invalidate(indicatorMarginBounds);
		}

		/// <summary>
		/// Gets a value indicating whether the caret is visible in the view.
		/// </summary>
		/// <value><b>True</b> if the caret is visible; otherwise, <b>false</b>.</value>
		public bool IsCaretVisible {
			get {
				return (hasFocus && textAreaBounds.IntersectsWith(syntaxEditor.Caret.Bounds));
			}
		}

		/// <summary>
		/// Indicates whether the specified position is inside or outside of the text.
		/// </summary>
		/// <returns>True if the position is outside of displayed text.</returns>
		public bool IsEditPositionVirtual(EditPosition position, bool flagLineTerminatorsAsVirtual) {
			if (displayLines.IsVirtualLine(position.Line))
				return true;

			DisplayLineLayout lineLayout = displayLines.GetLayout(position.Line);
			if ((!flagLineTerminatorsAsVirtual) && (position.Character == lineLayout.Count))
				return false;
			return lineLayout.IsVirtualChar(position.Character);
		}

		/// <summary>
		/// Gets a <see cref="System.Drawing.Rectangle"/> indicating the bounds of the line number margin.
		/// </summary>
		/// <value>A <see cref="System.Drawing.Rectangle"/> indicating the bounds of the line number margin.</value>
		public Rectangle LineNumberMarginBounds {
			get { return lineNumberMarginBounds; }
		}

		/// <summary>
		/// Converts a unit location within the bounds of the control into the closest matching character offset.
		/// </summary>
		/// <param name="location">The <see cref="Point"/> containing the x,y coordinate to translate.</param>
		public int LocationToOffset(Point location, LocationToPositionAlgorithm algorithm) {
			return PositionToOffset(LocationToPosition(location, algorithm));
		}

		/// <summary>
		/// Converts a unit location within the bounds of the control into the closest matching edit position.
		/// </summary>
		/// <param name="location">The <see cref="Point"/> containing the x,y coordinate to translate.</param>
		public EditPosition LocationToPosition(Point location, LocationToPositionAlgorithm algorithm) {
			return LocationToPosition(location, algorithm, false);
		}

		/// <summary>
		/// Handles the position of the visual and the size of the visual based on its needs of the available size.
		/// </summary>
		/// <param name="availableSize">The available size given on the parent.</param>
		/// <returns>The desired size before arrangement.</returns>
		protected override Size MeasureCore(Graphics g, Size availableSize) {
			// Offset the top display line by one pixel in single-line mode
			topLineOffset = (byte)((this.syntaxEditor.Document.Multiline ? 0 : 1));

			// Calculate number line margin width
			lineNumberMarginMeasuredWidth = syntaxEditor.RendererResolved.MeasureLineNumberMarginWidth(g, syntaxEditor);

			return base.MeasureCore(g, availableSize);
		}

		/// <summary>
		/// Returns the edit position located at the specified <see cref="Document"/> text offset.
		/// </summary>
		public EditPosition OffsetToPosition(int offset) {
			if (offset == -1) return EditPosition.Empty;
			// The offset is clamped to the document, so out-of-range offsets map to the start or
			// end instead of failing. The value -1 means Empty.
			offset = Math.Max(0, Math.Min(syntaxEditor.Document.Length, offset));	// Make sure offset position is within current offset bounds
			int displayLineIndex = displayLines.IndexOf(offset);
			int charIndex = displayLines.GetLayout(displayLineIndex).IndexOfOffset(offset);
			return new EditPosition(displayLineIndex, charIndex);
		}

		/// <summary>
		/// Raises the MouseDown event.
		/// </summary>
		/// <param name="e">A MouseEventArgs that contains the event data.</param>
		protected override void OnMouseDown(MouseEventArgs e) {
			bool receivedFocus = false;

			if (!this.HasFocus) {
				receivedFocus = true;
				this.Focus();
			}

			// Clicks that land on a child element, such as a scroll bar or button link, are not
			// handled as text clicks. Clicks are also ignored while a macro is recording.
			bool cancel = (((WinUICore.IUIElement)this).HitTest(new WinUICore.PointHitTestParameters(new Point(e.X, e.Y))).Element != null);
			cancel = cancel || (syntaxEditor.MacroRecording.State != MacroRecordingState.Stopped);

			// Check for double-click
			mouseDownRepetitions = ((DateTime.Now.Subtract(lastMouseDownDateTime) < new TimeSpan(0, 0, 0, 0, SystemInformation.DoubleClickTime)) ? mouseDownRepetitions + 1 : 1);
			if (mouseDownRepetitions > 1) {
				Rectangle doubleClickRect = new Rectangle(lastMouseDownLocation.X - SystemInformation.DoubleClickSize.Width / 2, lastMouseDownLocation.Y - SystemInformation.DoubleClickSize.Height / 2, SystemInformation.DoubleClickSize.Width, SystemInformation.DoubleClickSize.Height);
				if (!doubleClickRect.Contains(e.X, e.Y))
					mouseDownRepetitions = 1;
			}
			lastMouseDownDateTime = DateTime.Now;
			lastMouseDownLocation = new Point(e.X, e.Y);

			// Invoke SyntaxEditor event
			if (!cancel) {
				EditorViewMouseEventArgs viewEvent = new EditorViewMouseEventArgs(syntaxEditor.HitTest(new Point(e.X, e.Y)), e.Button, mouseDownRepetitions, e.X, e.Y, e.Delta);
				syntaxEditor.RaiseViewMouseDownEvent(viewEvent);
				cancel = viewEvent.Cancel;
				// Setting lastMouseDownDateTime to MinValue makes the next click count as a first
				// click.
				if (viewEvent.ResetClickCount)
					lastMouseDownDateTime = DateTime.MinValue;
			}
			if (cancel) {
				SetSelectionState(SelectionState.None);
				base.OnMouseDown(e);
				return;
			}

			switch (e.Button) {
				case MouseButtons.Left:
					if (((syntaxEditor.LineNumberMarginVisible) && (lineNumberMarginBounds.Contains(e.X, e.Y))) ||
						((syntaxEditor.UserMarginVisible) && (userMarginBounds.Contains(e.X, e.Y))) ||
						(selectionMarginBounds.Contains(e.X, e.Y))) {
						EditPosition vp = this.LocationToPosition(new Point(e.X, e.Y), LocationToPositionAlgorithm.BestFit);

						// Always reset
						this.selectionAnchorInTextArea = false;

						// Check for an outlining node indicator
						DisplayLineOutliningState outliningState = HitTestForOutliningNodeIndicatorBox(vp.Line, e.X);
						if (outliningState != DisplayLineOutliningState.None) {
							bool startLimit = true;
							switch (outliningState) {
								case DisplayLineOutliningState.ContractedBlock:
								case DisplayLineOutliningState.ContractedSubBlock:
									startLimit = false;
									break;
							}

							ArrayList nodeList = syntaxEditor.Document.Outlining.GetNodesInRange(displayLines[vp.Line].StartOffset, displayLines[vp.Line].Length, startLimit);
							if (nodeList != null) {
								foreach (OutliningNode node in nodeList)
									node.ToggleExpansion();
							}
						}
						else {
							try {
								selection.SuspendEvents();
								if (syntaxEditor.IsSelectionModeEnabled(SelectionModes.ContinuousStream)) {
									if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift) {
										// Shift-click in a margin extends a line selection. The
										// anchor line is reset to the caret's line unless the
										// selection already starts at column 0 of the stored
										// anchor line.
										if ((selection.FirstEditPosition.Character != 0) || (!selection.EditPositionRange.Contains(new EditPosition(selectionStartDisplayLineIndex, 0)))) selectionStartDisplayLineIndex = selection.EndEditPosition.Line;
										if (vp.Line >= selectionStartDisplayLineIndex) {
											// Whole lines are selected through to the start of the
											// next line. On the last line, which has no next line,
											// the selection runs to the line's end.
											if (vp.Line < displayLines.Count - 1)
												selection.SelectRange(new EditPositionRange(selectionStartDisplayLineIndex, 0, vp.Line + 1, 0));
											else
												selection.SelectRange(new EditPositionRange(selectionStartDisplayLineIndex, 0, vp.Line, displayLines[vp.Line].Length));
										}
										else {
											if (selectionStartDisplayLineIndex < displayLines.Count - 1)
												selection.SelectRange(new EditPositionRange(selectionStartDisplayLineIndex + 1, 0, vp.Line, 0));
											else
												selection.SelectRange(new EditPositionRange(selectionStartDisplayLineIndex, displayLines[selectionStartDisplayLineIndex].Length, vp.Line, 0));
										}
									}
									else {
										selectionStartDisplayLineIndex = vp.Line;
										if (vp.Line < displayLines.Count - 1)
											selection.SelectRange(new EditPositionRange(vp.Line, 0, vp.Line + 1, 0), SelectionModes.ContinuousStream, false);
										else
										{
											DisplayLineLayout layout = displayLines.GetLayout(vp.Line);
											if (layout != null) {
												selection.SelectRange(new EditPositionRange(vp.Line, 0, vp.Line, layout.Count), SelectionModes.ContinuousStream, false);
											}
										}
									}
									SetSelectionState(SelectionState.SelectingContinuousStreamCharacters);
								}
								else
									selection.SelectRange(new EditPositionRange(vp.Line, 0, vp.Line, 0));
							}
							finally {
								selection.ResumeEvents();
							}
						}
					}
					else if (textAreaBounds.Contains(e.X, e.Y)) {
						EditPosition editPosition = this.LocationToPosition(new Point(e.X, e.Y), LocationToPositionAlgorithm.BestFit);
						this.wordSelectionAnchorOffset = PositionToOffset(editPosition);
						this.selectionAnchorInTextArea = true;

						// Check for a click on selected text
						if (selection.Contains(editPosition)) {
							// A click that only focuses the view does not start a drag or move the
							// selection.
							if (receivedFocus) break;
							if ((Control.ModifierKeys == Keys.None) && (syntaxEditor.AllowDrag)) {
								SetSelectionState(SelectionState.DragDropReady);
								break;
							}
							else if (Control.ModifierKeys == Keys.Control) {
								DoDragDrop();
								break;
							}
						}

						if ((mouseDownRepetitions % 2) == 0) {

							// Check for collapsed/hidden text node
							EditPosition contractionPosition = this.LocationToPosition(new Point(e.X, e.Y), LocationToPositionAlgorithm.Block);
							DisplayLineLayout layout = displayLines.GetLayout(contractionPosition.Line);
							if (layout[contractionPosition.Character].IsOutliningContraction) {
								OutliningNode node = displayLines.GetOutliningNode(contractionPosition.Line, layout[contractionPosition.Character].Offset);
								if (node != null) {
									node.Expanded = true;
									selection.StartOffset = node.StartOffset;
								}
							}

							// Else, if selection is enabled, select whole word
							else if (this.SyntaxEditor.IsSelectionModeEnabled(SelectionModes.ContinuousStream)) {
								selection.SelectRange(syntaxEditor.Document.GetWordTextRange(this.wordSelectionAnchorOffset), SelectionModes.ContinuousStream);
								this.selectionStartDisplayLineIndex = editPosition.Line;
								SetSelectionState(SelectionState.SelectingContinuousStreamWords);
							}
							else
								selection.SelectRange(new EditPositionRange(editPosition, editPosition), SelectionModes.ContinuousStream, false);
						}
						else if ((Control.ModifierKeys & (Keys.Alt | Keys.Control | Keys.Shift)) == (Keys.Alt | Keys.Control | Keys.Shift)) {
							if (this.SyntaxEditor.IsSelectionModeEnabled(SelectionModes.Block)) {
								TextRange selectionRange = syntaxEditor.Document.GetWordTextRange(selection.StartOffset);
								TextRange newRange = syntaxEditor.Document.GetWordTextRange(this.wordSelectionAnchorOffset);

								if (selectionRange.StartOffset <= newRange.StartOffset)
									selection.SelectRange(new TextRange(selectionRange.StartOffset, newRange.EndOffset), SelectionModes.Block);
								else
									selection.SelectRange(new TextRange(selectionRange.EndOffset, newRange.StartOffset), SelectionModes.Block);
								this.selectionStartDisplayLineIndex = editPosition.Line;
								SetSelectionState(SelectionState.SelectingBlockWords);
							}
						}
						else if ((Control.ModifierKeys & (Keys.Alt | Keys.Shift)) == (Keys.Alt | Keys.Shift)) {
							if (this.SyntaxEditor.IsSelectionModeEnabled(SelectionModes.Block)) {
								selection.SelectRange(selection.StartEditPosition, editPosition, SelectionModes.Block);
								this.selectionStartDisplayLineIndex = editPosition.Line;
								SetSelectionState(SelectionState.SelectingBlockCharacters);
							}
						}
						else if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt) {
							if (this.SyntaxEditor.IsSelectionModeEnabled(SelectionModes.Block)) {
								selection.SelectRange(editPosition, editPosition, SelectionModes.Block);
								this.selectionStartDisplayLineIndex = editPosition.Line;
								SetSelectionState(SelectionState.SelectingBlockCharacters);
							}
						}
						else if ((Control.ModifierKeys & (Keys.Control | Keys.Shift)) == (Keys.Control | Keys.Shift)) {
							if (this.SyntaxEditor.IsSelectionModeEnabled(SelectionModes.ContinuousStream)) {
								TextRange selectionRange = syntaxEditor.Document.GetWordTextRange(selection.StartOffset);
								TextRange newRange = syntaxEditor.Document.GetWordTextRange(this.wordSelectionAnchorOffset);

								if (selectionRange.StartOffset <= newRange.StartOffset)
									selection.SelectRange(new TextRange(selectionRange.StartOffset, newRange.EndOffset), SelectionModes.ContinuousStream);
								else
									selection.SelectRange(new TextRange(selectionRange.EndOffset, newRange.StartOffset), SelectionModes.ContinuousStream);
								this.selectionStartDisplayLineIndex = editPosition.Line;
								SetSelectionState(SelectionState.SelectingContinuousStreamWords);
							}
						}
						else if ((Control.ModifierKeys & Keys.Control) == (Keys.Control)) {
							if (this.SyntaxEditor.IsSelectionModeEnabled(SelectionModes.ContinuousStream)) {
								selection.SelectRange(syntaxEditor.Document.GetWordTextRange(this.wordSelectionAnchorOffset), SelectionModes.ContinuousStream);
								this.selectionStartDisplayLineIndex = editPosition.Line;
								SetSelectionState(SelectionState.SelectingContinuousStreamWords);
							}
						}
						else if ((Control.ModifierKeys & Keys.Shift) == (Keys.Shift)) {
							if (this.SyntaxEditor.IsSelectionModeEnabled(SelectionModes.ContinuousStream)) {
								selection.SelectRange(new EditPositionRange(selection.StartEditPosition, editPosition), SelectionModes.ContinuousStream, false);
								this.selectionStartDisplayLineIndex = editPosition.Line;
								SetSelectionState(SelectionState.SelectingContinuousStreamCharacters);
							}
						}
						else {
							selection.SelectRange(new EditPositionRange(editPosition, editPosition), SelectionModes.ContinuousStream, false);
							if (this.SyntaxEditor.IsSelectionModeEnabled(SelectionModes.ContinuousStream)) {
								this.selectionStartDisplayLineIndex = editPosition.Line;
								SetSelectionState(SelectionState.SelectingContinuousStreamCharacters);
							}
						}
					}
					break;
				case MouseButtons.Right:
					if ((textAreaBounds.Contains(e.X, e.Y)) && (syntaxEditor.SelectionMovesOnRightClick)) {
						EditPosition editPosition = this.LocationToPosition(new Point(e.X, e.Y), LocationToPositionAlgorithm.BestFit);
						if (!selection.Contains(editPosition))
							selection.StartEditPosition = editPosition;
					}
					break;
				case MouseButtons.Middle:
					// Middle-click toggles panning on and off.
					SetSelectionState(selectionState != SelectionState.Panning ? SelectionState.Panning : SelectionState.None);
					break;
			}
			base.OnMouseDown(e);
		}

		/// <summary>
		/// Displays a tooltip.
		/// </summary>
		protected override void OnMouseHover(MouseEventArgs e) {
			base.OnMouseHover(e);

			// Show QuickInfo tooltip
			if ((e.Button == MouseButtons.None) && (!this.syntaxEditor.IntelliPrompt.ParameterInfo.Visible)) {
				IntelliPromptQuickInfo quickInfo = this.syntaxEditor.IntelliPrompt.QuickInfo;
				SyntaxEditorHitTestResult hitTestResult = syntaxEditor.HitTest(new Point(e.X, e.Y));

				// Notify about token change
				NotifyTokenMouseOverChange(hitTestResult, e);

				// Raise the ViewMouseHover event
				string contextKey = quickInfo.GetContextKey(hitTestResult);
				// This repeats only when the hover target changes and the mouse has actually
				// moved. Otherwise the same tooltip would be shown again on every hover.
				if ((quickInfo.ContextKey != contextKey) && (quickInfo.LastMousePosition != Control.MousePosition)) {
					EditorViewMouseEventArgs viewEvent = new EditorViewMouseEventArgs(hitTestResult, e.Button, e.Clicks, e.X, e.Y, e.Delta);

					if (hitTestResult.Token != null) {
						viewEvent.ToolTipTargetOffset = hitTestResult.Token.StartOffset;
						if (hitTestResult.EditPositionIsCollapsedNode) {

							// Get an outline character length
							int displayLineCharacterCount = GetCharacterCountAtOffset(hitTestResult.Offset);

							// Get the quick info for the node, stopping after the length of the outline sequence
							viewEvent.ToolTipText = syntaxEditor.IntelliPrompt.QuickInfo.GetQuickInfoForSyntaxHighlightedTextRange(new TextRange(hitTestResult.Offset, hitTestResult.Offset + displayLineCharacterCount), quickInfo.CollapsedOutliningNodeMaximumCharacterCount);
						}
					}
					else if (hitTestResult.Target == SyntaxEditorHitTestTarget.EditorViewButtonLink) {
						viewEvent.ToolTipText = ((EditorViewButtonLink)hitTestResult.Element).Command.ToolTipText;
					}

					// Hit test for smart tag
					SmartTag smartTag = syntaxEditor.IntelliPrompt.SmartTag.ActiveSmartTag;
					if ((viewEvent.HitTestResult.Offset != -1) && (viewEvent.HitTestResult.DocumentLine != null))
						foreach (SpanIndicator span in viewEvent.HitTestResult.DocumentLine.SpanIndicators) {
							if (span is SmartTagSpanIndicator) {
								if (viewEvent.HitTestResult.Offset == (span.TextRange.EndOffset - 1)) {
									smartTag = ((SmartTagSpanIndicator)span).SmartTag;
									if (smartTag != null) syntaxEditor.IntelliPrompt.SmartTag.Show(viewEvent.HitTestResult.Offset, smartTag);
								}
							}
						}

					syntaxEditor.RaiseViewMouseHoverEvent(viewEvent);
					// A cancelled event or a visible smart tag suppresses the tooltip.
					if ((viewEvent.Cancel) || (syntaxEditor.IntelliPrompt.SmartTag.Visible)) viewEvent.ToolTipText = null;
					if (viewEvent.ToolTipText != null) {
						// Tooltips for a character in the document are anchored to that
						// character's bounds. Otherwise they appear at a 16-pixel offset from the
						// mouse.
						if ((viewEvent.ToolTipTargetOffset >= 0) && (viewEvent.ToolTipTargetOffset < syntaxEditor.Document.Length)) {
							Rectangle bounds = GetCharacterBounds(viewEvent.ToolTipTargetOffset);
							bounds.Height += 2;
							quickInfo.ShowCore(bounds, viewEvent.ToolTipText);
						}
						else
							quickInfo.Show(new Point(e.X + 16, e.Y + 16), viewEvent.ToolTipText);
					}
					else if (quickInfo.Visible)
						quickInfo.Hide();
					quickInfo.ContextKey = contextKey;
				}
			}
		}

		/// <summary>
		/// Raises the MouseLeave event.
		/// </summary>
		/// <param name="e">A MouseEventArgs that contains the event data.</param>
		protected override void OnMouseLeave(MouseEventArgs e) {
			base.OnMouseLeave(e);
			if (syntaxEditor == null) return;

			SyntaxEditorHitTestResult hitTestResult = syntaxEditor.HitTest(new Point(e.X, e.Y));
			NotifyTokenMouseOverChange(hitTestResult, e);
			if (syntaxEditor.IntelliPrompt.QuickInfo.Visible) {
				string contextKey = syntaxEditor.IntelliPrompt.QuickInfo.GetContextKey(hitTestResult);
				if (syntaxEditor.IntelliPrompt.QuickInfo.ContextKey != contextKey) {
					if (syntaxEditor.IntelliPrompt.QuickInfo.HideOnMouseMove || (!syntaxEditor.IntelliPrompt.QuickInfo.Bounds.Contains(Control.MousePosition)))
						syntaxEditor.IntelliPrompt.QuickInfo.Hide();
				}
			}
		}

		/// <summary>
		/// Handles the event when the mouse moves over the control.
		/// </summary>
		/// <param name="e"> A <see cref="MouseEventArgs"/> that contains the event data.</param>
		protected override void OnMouseMove(MouseEventArgs e) {
			base.OnMouseMove(e);

			// Hide the QuickInfo when moving and there is a forced hide
			SyntaxEditorHitTestResult hitTestResult = syntaxEditor.HitTest(new Point(e.X, e.Y));
			if (syntaxEditor.IntelliPrompt.QuickInfo.HideOnMouseMove && syntaxEditor.IntelliPrompt.QuickInfo.Visible) {
				string contextKey = syntaxEditor.IntelliPrompt.QuickInfo.GetContextKey(hitTestResult);
				if (syntaxEditor.IntelliPrompt.QuickInfo.ContextKey != contextKey)
					syntaxEditor.IntelliPrompt.QuickInfo.Hide();
			}

			// Notify about a possible token change
			NotifyTokenMouseOverChange(hitTestResult, e);

			// Check for drag-drop-ready status
			if (selectionState == SelectionState.DragDropReady) {
				Rectangle dragRect = new Rectangle(lastMouseDownLocation.X - SystemInformation.DragSize.Width / 2, lastMouseDownLocation.Y - SystemInformation.DragSize.Height / 2, SystemInformation.DragSize.Width, SystemInformation.DragSize.Height);
				if (!dragRect.Contains(e.X, e.Y)) DoDragDrop();
			}

			// Check for selecting by mouse-over
			if (textAreaBounds.Contains(e.X, e.Y)) {
				this.selectionAnchorInTextArea = true;

				switch (selectionState) {
					case SelectionState.SelectingContinuousStreamCharacters:
					case SelectionState.SelectingBlockCharacters:
						EditPosition newPosition = this.LocationToPosition(new Point(e.X, e.Y), LocationToPositionAlgorithm.BestFit, (selectionState == SelectionState.SelectingBlockCharacters));
						this.selection.SelectRange(new EditPositionRange(this.selection.StartEditPosition, newPosition));
						break;
					case SelectionState.SelectingContinuousStreamWords:
					case SelectionState.SelectingBlockWords:
						EditPosition newPosition2 = this.LocationToPosition(new Point(e.X, e.Y), LocationToPositionAlgorithm.BestFit, (selectionState == SelectionState.SelectingBlockWords));
						int newOffset = this.PositionToOffset(newPosition2);
						TextRange rangeAtAnchor = syntaxEditor.Document.GetWordTextRange(this.wordSelectionAnchorOffset);
						TextRange rangeAtNew = syntaxEditor.Document.GetWordTextRange(newOffset);
						if (rangeAtAnchor.StartOffset <= rangeAtNew.StartOffset)
							this.selection.SelectRange(new TextRange(rangeAtAnchor.StartOffset, rangeAtNew.EndOffset));
						else
							this.selection.SelectRange(new TextRange(rangeAtAnchor.EndOffset, rangeAtNew.StartOffset));
						break;
				}
			}
			else if ((!this.selectionAnchorInTextArea) && (((syntaxEditor.LineNumberMarginVisible) && (lineNumberMarginBounds.Contains(e.X, e.Y))) ||
				((syntaxEditor.UserMarginVisible) && (userMarginBounds.Contains(e.X, e.Y))) ||
				(selectionMarginBounds.Contains(e.X, e.Y))) &&
				(selectionState == SelectionState.SelectingContinuousStreamCharacters
				|| selectionState == SelectionState.SelectingContinuousStreamWords
				|| selectionState == SelectionState.SelectingBlockCharacters
				|| selectionState == SelectionState.SelectingBlockWords)) {
				EditPosition vp = LocationToPosition(new Point(e.X, e.Y), LocationToPositionAlgorithm.BestFit);
				if (vp.Line >= selectionStartDisplayLineIndex) {
					if (vp.Line < displayLines.Count - 1)
						selection.SelectRange(new EditPositionRange(selectionStartDisplayLineIndex, 0, vp.Line + 1, 0));
					else
						selection.SelectRange(new EditPositionRange(selectionStartDisplayLineIndex, 0, vp.Line, displayLines[vp.Line].Length));
				}
				else {
					if (selectionStartDisplayLineIndex < displayLines.Count - 1)
						selection.SelectRange(new EditPositionRange(selectionStartDisplayLineIndex + 1, 0, vp.Line, 0));
					else
						selection.SelectRange(new EditPositionRange(selectionStartDisplayLineIndex, displayLines[selectionStartDisplayLineIndex].Length, vp.Line, 0));
				}
			}
		}	

		/// <summary>
		/// Raises the MouseUp event.
		/// </summary>
		/// <param name="e">A MouseEventArgs that contains the event data.</param>
		protected override void OnMouseUp(MouseEventArgs e) {
			// Handle DragDropReady
			if ((e.Button == MouseButtons.Left) && (textAreaBounds.Contains(e.X, e.Y)) && (selectionState == SelectionState.DragDropReady) && (Control.ModifierKeys == Keys.None)) {
				// A click on the selection without dragging places the caret at that point.
				EditPosition newEditPosition = LocationToPosition(new Point(e.X, e.Y), LocationToPositionAlgorithm.BestFit);
				selection.SelectRange(new EditPositionRange(newEditPosition, newEditPosition), SelectionModes.ContinuousStream, false);
			}

			// Any mouse up ends the selection state
			SetSelectionState(SelectionState.None);
			
			base.OnMouseUp(e);	
		}

		
		/// <summary>
		/// Renders the control to the specified Graphics with the specified ClipRectangle.
		/// </summary>
		/// <param name="e">A PaintEventArgs that contains the information required to render the control.</param>
		protected override void OnRender(PaintEventArgs e) {
			
			// Ignore child controls
			if (((horizontalScrollBar != null) && horizontalScrollBar.Visible && (e.ClipRectangle == horizontalScrollBar.Bounds)) ||
				((verticalScrollBar != null) && verticalScrollBar.Visible && (e.ClipRectangle == verticalScrollBar.Bounds))) return;

			// Calculate parameters
			Rectangle invalidateRect;
			int displayLineHeight = this.DisplayLineHeight;
			firstVisibleY = firstVisibleDisplayLineIndex * displayLineHeight;

			// Extend the clip to the top of the first partially invalidated display line
			int invalidateTopDisplayLineIndex = GetDisplayLineIndexFromYLocation(e.ClipRectangle.Top, LocationToPositionAlgorithm.Absolute);
			Rectangle clipRectangle = e.ClipRectangle;
			PaintEventArgs adjustedE = e;
			if ((invalidateTopDisplayLineIndex >= firstVisibleDisplayLineIndex) && (invalidateTopDisplayLineIndex < firstVisibleDisplayLineIndex + visibleDisplayLineCount)) {
				Rectangle displayLinebounds = GetDisplayLineBounds(invalidateTopDisplayLineIndex);
				if (displayLinebounds.Top < e.ClipRectangle.Top) {
					clipRectangle.Y			= clipRectangle.Y		- (e.ClipRectangle.Top - displayLinebounds.Top);
					clipRectangle.Height	= clipRectangle.Height	+ (e.ClipRectangle.Top - displayLinebounds.Top);
					e.Graphics.SetClip(clipRectangle);
					// Whenever we change the clip, we must readjust the PaintEventArgs so the real render can be the proper size
					adjustedE = new PaintEventArgs(e.Graphics, clipRectangle);
				}
			}

			// Margin backgrounds should be quickly rendered
			if (!this.isPrintView) {
				if ((syntaxEditor.IndicatorMarginVisible) && (indicatorMarginBounds.IntersectsWith(clipRectangle)))
					syntaxEditor.RendererResolved.DrawIndicatorMarginBackground(adjustedE, indicatorMarginBounds, this);
				if ((syntaxEditor.LineNumberMarginVisible) && (lineNumberMarginBounds.IntersectsWith(clipRectangle)))
					syntaxEditor.RendererResolved.DrawLineNumberMarginBackground(adjustedE, lineNumberMarginBounds, this);
				if ((syntaxEditor.UserMarginVisible) && (userMarginBounds.IntersectsWith(clipRectangle)))
					syntaxEditor.RendererResolved.DrawUserMarginBackground(adjustedE, userMarginBounds, this);
				if (selectionMarginBounds.IntersectsWith(clipRectangle))
					syntaxEditor.RendererResolved.DrawSelectionMarginBackground(adjustedE, selectionMarginBounds, this);
				if (textAreaBounds.IntersectsWith(clipRectangle)) {
					syntaxEditor.RendererResolved.DrawTextAreaBackground(adjustedE, textAreaBounds, this);

					// Check for ColumnGuides
					if (syntaxEditor.ColumnGuides.Count > 0) {
						foreach (ColumnGuide guide in syntaxEditor.ColumnGuides) {
							Rectangle clippedTextAreaBounds = Rectangle.Intersect(textAreaBounds, clipRectangle);
							int x = TextStartX + ((guide.ValueType == ColumnGuideValueType.CharacterColumns) ? (guide.Value * syntaxEditor.CharacterWidth) : guide.Value);
							if (clippedTextAreaBounds.Contains(x, clippedTextAreaBounds.Top)) {
								Pen drawPen = new Pen(guide.Color);
								drawPen.DashStyle = guide.DashStyle;
								// Dashed column guides are offset by the absolute y so that the
								// dash pattern stays fixed to the document while scrolling.
								int offset = ((firstVisibleY + clippedTextAreaBounds.Top) % SyntaxEditorRenderer.GetDashStylePatternLength(drawPen.DashStyle));
								e.Graphics.DrawLine(drawPen, x, clippedTextAreaBounds.Top - offset, x, clippedTextAreaBounds.Bottom - 1);
								drawPen.Dispose();
							}
						}
					}
				}
				if (wordWrapMarginBounds.IntersectsWith(clipRectangle))
					syntaxEditor.RendererResolved.DrawWordWrapMarginBackground(adjustedE, wordWrapMarginBounds, this);

				syntaxEditor.RendererResolved.DrawEditorViewBorder(adjustedE, this.Bounds, this);
			
			}

			lock (syntaxEditor.SyncRoot) {
				DisplayLine currentDisplayLine = displayLines[firstVisibleDisplayLineIndex];
				Rectangle displayLineBounds;
				DocumentLine documentLine;
				int lastRenderedDocumentLineIndex;

				bool indicatorMarginVisible = (!isPrintView) && syntaxEditor.IndicatorMarginVisible;
				// The print view draws one line fewer than the visible count, so no partial line
				// is printed at the page bottom.
				int lastDisplayLineIndex = firstVisibleDisplayLineIndex + visibleDisplayLineCount - (isPrintView ? 1 : 0);
				bool lineNumberMarginVisible = (isPrintView)?(syntaxEditor.PrintSettings.LineNumberMarginVisible):(syntaxEditor.LineNumberMarginVisible);
				int lastDocLineIndex = -1;
				EditPositionRange normalizedEitPositionRange = selection.EditPositionRange.NormalizedEditPositionRange;
				bool selectionMarginMarksVisible = (isPrintView) ? syntaxEditor.PrintSettings.SelectionMarginMarksVisible || syntaxEditor.PrintSettings.OutliningIndicatorsVisible : true;
				bool userMarginVisible = (!isPrintView) && syntaxEditor.UserMarginVisible;
				int top = this.textAreaBounds.Top + this.topLineOffset;

				// Without virtual space at the document end, drawing stops at the last real
				// display line. Otherwise the empty lines below the document are drawn as well.
				if (!syntaxEditor.VirtualSpaceAtDocumentEndEnabled)
					lastDisplayLineIndex = Math.Min(displayLines.Count - 1, lastDisplayLineIndex);

				for (int i = firstVisibleDisplayLineIndex; i <= lastDisplayLineIndex; i++) {
					lastRenderedDocumentLineIndex = displayLines.GetDocumentLineIndex(i);
					documentLine = (lastRenderedDocumentLineIndex != -1) ? syntaxEditor.Document.Lines[lastRenderedDocumentLineIndex] : null;
					displayLineBounds = new Rectangle(this.Bounds.Left, top, this.Bounds.Width, displayLineHeight);
					if (displayLineBounds.IntersectsWith(clipRectangle)) {
						if (i != firstVisibleDisplayLineIndex) currentDisplayLine = displayLines[i];
						// Check for a print view line that is past the printed range
						if ((isPrintView) && (currentDisplayLine.StartOffset >= visiblePrintTextRange.EndOffset))
							break;

						// Draw margins and text area
						invalidateRect = Rectangle.Intersect(displayLineBounds, indicatorMarginBounds);
						if ((indicatorMarginVisible) && (invalidateRect.IntersectsWith(clipRectangle))) {
							e.Graphics.SetClip(invalidateRect);
							syntaxEditor.RendererResolved.DrawIndicatorMarginDisplayLine(adjustedE, new Rectangle(indicatorMarginBounds.Left, top, indicatorMarginBounds.Width, displayLineHeight), this, documentLine, currentDisplayLine);
						}
						invalidateRect = Rectangle.Intersect(displayLineBounds, lineNumberMarginBounds);
						if ((lineNumberMarginVisible) && (invalidateRect.IntersectsWith(clipRectangle))) {
							e.Graphics.SetClip(invalidateRect);
							syntaxEditor.RendererResolved.DrawLineNumberMarginDisplayLine(adjustedE, new Rectangle(lineNumberMarginBounds.Left, top, lineNumberMarginBounds.Width, displayLineHeight), this, documentLine, currentDisplayLine);
						}
						invalidateRect = Rectangle.Intersect(displayLineBounds, userMarginBounds);
						if ((userMarginVisible) && (invalidateRect.IntersectsWith(clipRectangle))) {
							e.Graphics.SetClip(invalidateRect);
							Range displayLineIndexRange = new Range(i, i);
							// The user margin receives the full range of display lines that belong
							// to this document line, so that wrapped lines can be treated as one.
							for (int j = i - 1; j >= 0; j--) {
								if (displayLines[j].DocumentLineIndex != lastRenderedDocumentLineIndex) break;
								displayLineIndexRange.Min = j;
							}
							for (int j = i + 1; j < displayLines.Count; j++) {
								if (displayLines[j].DocumentLineIndex != lastRenderedDocumentLineIndex) break;
								displayLineIndexRange.Max = j;
							}
							UserMarginPaintEventArgs ue = new UserMarginPaintEventArgs(e.Graphics, clipRectangle, this, lastRenderedDocumentLineIndex, displayLineIndexRange, i, Rectangle.Intersect(displayLineBounds, userMarginBounds));
							syntaxEditor.RendererResolved.DrawUserMarginDisplayLine(ue, new Rectangle(userMarginBounds.Left, top, userMarginBounds.Width, displayLineHeight), this, documentLine, currentDisplayLine);
						}
						invalidateRect = Rectangle.Intersect(displayLineBounds, selectionMarginBounds);
						if ((selectionMarginMarksVisible) && (invalidateRect.IntersectsWith(clipRectangle))) {
							e.Graphics.SetClip(invalidateRect);
							syntaxEditor.RendererResolved.DrawSelectionMarginDisplayLine(adjustedE, new Rectangle(selectionMarginBounds.Left, top, selectionMarginBounds.Width, displayLineHeight), this, documentLine, currentDisplayLine);
						}
						invalidateRect = Rectangle.Intersect(displayLineBounds, textAreaBounds);
						if (invalidateRect.IntersectsWith(clipRectangle)) {
							e.Graphics.SetClip(invalidateRect);
							Rectangle renderBounds = new Rectangle(textAreaBounds.Left, top, textAreaBounds.Width, displayLineHeight);
							syntaxEditor.RendererResolved.DrawTextAreaDisplayLinePre(adjustedE, renderBounds, this, documentLine, currentDisplayLine);
							DrawTextAreaDisplayLine(adjustedE, renderBounds, documentLine, currentDisplayLine, normalizedEitPositionRange, ref lastDocLineIndex);
							syntaxEditor.RendererResolved.DrawTextAreaDisplayLinePost(adjustedE, renderBounds, this, documentLine, currentDisplayLine);
						}
					}
					top += displayLineHeight;
				}
			}

			e.Graphics.SetClip(textAreaBounds);
			if ((hasFocus) || (isDropSite)) {
				if (syntaxEditor.SelectedView == this) {
					Rectangle clippedCaretRect = Rectangle.Intersect(syntaxEditor.Caret.GetDisplayBounds(), textAreaBounds);
					if ((clippedCaretRect.Width > 0) && (clippedCaretRect.Height > 0))
						AddPendingGraphicsInversion(clippedCaretRect);
				}
			}

			// Handle the scroll cursor if panning
			e.Graphics.SetClip(e.ClipRectangle);
			if ((isPanning) && (!isScrolling)) {
				DrawingHelper.DrawImage(e.Graphics, syntaxEditor.PanVerticalImage, panningIndicatorBounds.Left, panningIndicatorBounds.Top, 0.5F, RotateFlipType.RotateNoneFlipNone);
			}
		}

		/// <summary>
		/// Opens a line above the caret, or the current line, and moves the caret to it.
		/// </summary>
		public void OpenLineAbove() {
			RaiseEditCommand(new OpenLineAboveCommand());
		}

		/// <summary>
		/// Opens a line below the caret, or the current line, and moves the caret to it.
		/// </summary>
		public void OpenLineBelow() {
			RaiseEditCommand(new OpenLineBelowCommand());
		}

		/// <summary>
		/// Removes one indentation from the caret or the selected lines.
		/// </summary>
		public void Outdent() {
			RaiseEditCommand(new OutdentCommand());
		}

		/// <summary>
		/// Requests the editor to paste text from the current clipboard contents.
		/// </summary>
		public void PasteFromClipboard() {
			RaiseEditCommand(new PasteFromClipboardCommand());
		}

		/// <summary>
		/// Requests the editor to paste the logical data contained by the specified <see cref="System.Windows.Forms.IDataObject"/>.
		/// </summary>
		/// <param name="clipboardData">The <see cref="System.Windows.Forms.IDataObject"/> containing the logical data to paste.</param>
		public void PasteFromClipboard(System.Windows.Forms.IDataObject clipboardData) {
			RaiseEditCommand(new PasteFromClipboardCommand(clipboardData));
		}

		/// <summary>
		/// Performs auto-replacement if appropriate for the offset before the caret.
		/// </summary>
		/// <returns>True if a replacement occurred; otherwise false.</returns>
		public bool PerformAutoReplace() {
			// Collapse the selection to its left edge before reading the language at the caret
			selection.CollapseLeft();
			int currentOffset = selection.EndOffset;
			SyntaxLanguage language = syntaxEditor.Document.Tokens.GetTokenAtOffset(currentOffset).Language;

			// Get an auto replace
			AutoReplaceEventArgs autoReplace = language.AutoReplace.CheckAutoReplace(syntaxEditor.Document, language, currentOffset, syntaxEditor.Document[currentOffset]);
			if (autoReplace != null) {
				syntaxEditor.OnAutoReplacePerforming(autoReplace);
				try {
					selection.SuspendEvents();
					int restoreOffset = selection.EndOffset;
					selection.SelectRange(autoReplace.Offset, autoReplace.Length);
					ReplaceSelectedText(DocumentModificationType.AutoReplace, autoReplace.AutoReplaceEntry.ReplaceText);
					// The caret is put back at its offset from before the replacement.
					selection.StartOffset = restoreOffset;
				}
				finally {
					selection.ResumeEvents();
				}
				syntaxEditor.OnAutoReplacePerformed(autoReplace);
			}
			return (autoReplace != null);
		}

		/// <summary>
		/// Forces insert mode typing of the specified character next to each caret.
		/// </summary>
		/// <param name="ch">The character to type at the current caret location.</param>
		public void PerformInsertTyping(char ch) {
			this.syntaxEditor.PerformKeyTyping(this, Keys.None, ch, false);
		}

		/// <summary>
		/// Forces overwrite mode typing of the specified character next to each caret.
		/// </summary>
		/// <param name="ch">The character to type at the current caret location.</param>
		public void PerformOverwriteTyping(char ch) {
			this.syntaxEditor.PerformKeyTyping(this, Keys.None, ch, true);
		}

		/// <summary>
		/// Converts an edit position into the corresponding offset in the associated document.
		/// </summary>
		/// <param name="position">The <see cref="EditPosition"/> to convert.</param>
		public int PositionToOffset(EditPosition position) {
			if (position.IsEmpty) return -1;
			return displayLines.GetLayout(position.Line)[position.Character].Offset;
		}

		/// <summary>
		/// Requests an edit command be executed.
		/// </summary>
		/// <returns>True if the command is handled; otherwise false.</returns>
		public bool RaiseEditCommand(EditCommand command) {
			return RaiseEditCommand(command, false);
		}

		/// <summary>
		/// Replaces selected text.
		/// </summary>
		/// <param name="type">The type of document modification being done.</param>
		/// <param name="text">The text to replace the selection with.</param>
		/// <returns><b>True</b> if successful; otherwise <b>false</b>.</returns>
		public bool ReplaceSelectedText(DocumentModificationType type, string text) {
			return ReplaceSelectedText(type, text, DocumentModificationOptions.None);
		}

		/// <summary>
		/// Replaces selected text.
		/// </summary>
		/// <param name="type">The type of document modification being done.</param>
		/// <param name="text">The text to replace the selection with.</param>
		/// <param name="options">A bit mask combination of one or more <see cref="DocumentModificationOptions"/> values.</param>
		/// <returns><b>True</b> if successful; otherwise <b>false</b>.</returns>
		/// <remarks>This function will raise the smart indent event, if appropriate, to obtain smart indentation information.</remarks>
		public bool ReplaceSelectedText(DocumentModificationType type, string text, DocumentModificationOptions options) {
			return BasicReplaceSelectedText(type, text, options, null);
		}

		/// <summary>
		/// Scrolls down the editor by a single display line.
		/// </summary>
		public void ScrollDown() {
			RaiseEditCommand(new ScrollDownCommand());
		}

		/// <summary>
		/// Scrolls left the editor by a single column.
		/// </summary>
		public void ScrollLeft() {
			RaiseEditCommand(new ScrollLeftCommand());
		}

		/// <summary>
		/// Scrolls the editor so the line containing the caret is at the bottom of the visible screen area, without moving the caret.
		/// </summary>
		public void ScrollLineToVisibleBottom() {
			RaiseEditCommand(new ScrollLineToVisibleBottomCommand());
		}

		/// <summary>
		/// Scrolls the editor so the line containing the caret is in the middle of the visible screen area, without moving the caret.
		/// </summary>
		public void ScrollLineToVisibleMiddle() {
			RaiseEditCommand(new ScrollLineToVisibleMiddleCommand());
		}

		/// <summary>
		/// Scrolls the editor so the line containing the caret is at the top of the visible screen area, without moving the caret.
		/// </summary>
		public void ScrollLineToVisibleTop() {
			RaiseEditCommand(new ScrollLineToVisibleTopCommand());
		}

		/// <summary>
		/// Scrolls down the editor by a number of display lines equal to the editor's visible line count.
		/// </summary>
		public void ScrollPageDown() {
			RaiseEditCommand(new ScrollPageDownCommand());
		}

		/// <summary>
		/// Scrolls up the editor by a number of display lines equal to the editor's visible line count.
		/// </summary>
		public void ScrollPageUp() {
			RaiseEditCommand(new ScrollPageUpCommand());
		}

		/// <summary>
		/// Scrolls right the editor by a single column.
		/// </summary>
		public void ScrollRight() {
			RaiseEditCommand(new ScrollRightCommand());
		}

		/// <summary>
		/// Scrolls the view to the last active caret location.
		/// </summary>
		public void ScrollToCaret() {
			EnsureVisible(selection.EndEditPosition);
			UpdateCaretPosition();
		}

		/// <summary>
		/// Scrolls to the location of the last character of the document, leaving the primary caret on the last line of the document.
		/// </summary>
		public void ScrollToDocumentEnd() {
			RaiseEditCommand(new ScrollToDocumentEndCommand());
		}

		/// <summary>
		/// Scrolls to the beginning of the document, leaving the primary caret on the first line.
		/// </summary>
		public void ScrollToDocumentStart() {
			RaiseEditCommand(new ScrollToDocumentStartCommand());
		}

		/// <summary>
		/// Scrolls the editor up by a single display line.
		/// </summary>
		public void ScrollUp() {
			RaiseEditCommand(new ScrollUpCommand());
		}

		/// <summary>
		/// Gets or sets a string containing the current selection.
		/// </summary>
		public string SelectedText {
			get {
				// Handle empty case
				if (selection.IsZeroLength) return string.Empty;

				// Handle the various types of selection modes
				if (selection.Mode == SelectionModes.Block) {
					StringBuilder textBuilder = new StringBuilder();
					selection.GetBlockSelectionRanges(textBuilder, false, false, 1);
					return textBuilder.ToString();
				}
				else
					return syntaxEditor.Document.GetSubstring(selection.TextRange.NormalizedTextRange);
			}
			set { ReplaceSelectedText(DocumentModificationType.Typing, value, DocumentModificationOptions.CheckReadOnly); }
		}

		/// <summary>
		/// Gets a reference to the current <see cref="Selection"/> associated with this view.
		/// </summary>
		/// <value>A reference to the current <see cref="Selection"/> associated with this view.</value>
		public Selection Selection {
			get { return selection; }
		}

		/// <summary>
		/// Gets a <see cref="System.Drawing.Rectangle"/> indicating the bounds of the selection margin.
		/// </summary>
		/// <value>A <see cref="System.Drawing.Rectangle"/> indicating the bounds of the selection margin.</value>
		public Rectangle SelectionMarginBounds {
			get { return selectionMarginBounds; }
		}

		/// <summary>
		/// Gets a reference to the <see cref="SyntaxEditor"/> associated with this view.
		/// </summary>
		/// <value>A reference to the <see cref="SyntaxEditor"/> associated with this view.</value>
		public SyntaxEditor SyntaxEditor {
			get { return syntaxEditor; }
		}

		/// <summary>
		/// Converts spaces to tabs, where appropriate, in all selected lines.
		/// </summary>
		public void TabifySelectedLines() {
			RaiseEditCommand(new TabifySelectedLinesCommand());
		}

		/// <summary>
		/// Gets or sets arbitrary data associated with this view.
		/// </summary>
		/// <value>Arbitrary data associated with this view.</value>
		public object Tag {
			get { return tag; }
			set { tag = value; }
		}

		/// <summary>
		/// Gets a <see cref="System.Drawing.Rectangle"/> indicating the bounds of the text area.
		/// </summary>
		/// <value>A <see cref="System.Drawing.Rectangle"/> indicating the bounds of the text area.</value>
		public Rectangle TextAreaBounds {
			get { return textAreaBounds; }
		}

		/// <summary>
		/// Converts the current selection between lowercase and uppercase.
		/// </summary>
		public void ToggleCharacterCasing() {
			RaiseEditCommand(new ToggleCharacterCasingCommand());
		}

		/// <summary>
		/// Transposes the character before the caret with the one after the caret and moves the caret forward.
		/// </summary>
		public void TransposeCharacters() {
			RaiseEditCommand(new TransposeCharactersCommand());
		}

		/// <summary>
		/// Transposes the current line with the next and moves the caret down to the next line.
		/// </summary>
		public void TransposeLines() {
			RaiseEditCommand(new TransposeLinesCommand());
		}

		/// <summary>
		/// Transposes the word before the caret with the one after the caret.
		/// </summary>
		public void TransposeWords() {
			RaiseEditCommand(new TransposeWordsCommand());
		}

		/// <summary>
		/// Removes any whitespace at the end of lines around the caret.
		/// </summary>
		public void TrimTrailingWhitespace() {
			RaiseEditCommand(new TrimTrailingWhitespaceCommand());
		}

		/// <summary>
		/// Uncomments the selected lines based on the current selection using the comment text of the current language.
		/// </summary>
		public void UncommentLines() {
			RaiseEditCommand(new UncommentLinesCommand());
		}

		/// <summary>
		/// Uncomments the selected lines based on the current selection using the specified comment text.
		/// </summary>
		public void UncommentLines(string commentText) {
			RaiseEditCommand(new UncommentLinesCommand(commentText));
		}

		/// <summary>
		/// Converts tabs to spaces, where appropriate, in all selected lines.
		/// </summary>
		public void UntabifySelectedLines() {
			RaiseEditCommand(new UntabifySelectedLinesCommand());
		}

		/// <summary>
		/// Gets a <see cref="System.Drawing.Rectangle"/> indicating the bounds of the user margin.
		/// </summary>
		/// <value>A <see cref="System.Drawing.Rectangle"/> indicating the bounds of the user margin.</value>
		public Rectangle UserMarginBounds {
			get { return userMarginBounds; }
		}

		/// <summary>
		/// Gets the vertical scroll bar maximum.
		/// </summary>
		/// <returns>The vertical scroll bar maximum if it exists; otherwise, zero.</returns>
		public int VerticalScrollBarMaximum {
			get {
				// With virtual space at the end, the view may scroll to the caret's line even when
				// it is past the bar's maximum.
				return Math.Max((verticalScrollBar != null) ? verticalScrollBar.Maximum : 0, (syntaxEditor.VirtualSpaceAtDocumentEndEnabled) ? selection.EndEditPosition.Line : 0);
			}
		}

		/// <summary>
		/// Gets whether the vertical scrollbar is visible.
		/// </summary>
		/// <value>true if the vertical scrollbar is visible, false otherwise.</value>
		public bool VerticalScrollbarVisible {
			get { return showVerticalScrollBar; }
		}

		/// <summary>
		/// Gets the count of visible columns in the text area.
		/// </summary>
		public int VisibleColumnCount {
			get { return visibleColumnCount; }
		}

		/// <summary>
		/// Gets the count of visible display lines in the text area.
		/// </summary>
		public int VisibleDisplayLineCount {
			get { return visibleDisplayLineCount; }
		}

		/// <summary>
		/// Gets the number of display lines to change per page up/down operation.
		/// </summary>
		public int LinesToPageUpDown {
			// At least 2 lines are kept. One line of overlap is left between pages, and one more
			// when there is no horizontal bar.
			get { return Math.Max(2, visibleDisplayLineCount - 1 - (this.HorizontalScrollbarVisible ? 0 : 1)); }
		}

		/// <summary>
		/// Gets a <see cref="System.Drawing.Rectangle"/> indicating the bounds of the word wrap margin.
		/// </summary>
		/// <value>A <see cref="System.Drawing.Rectangle"/> indicating the bounds of the word wrap margin.</value>
		public Rectangle WordWrapMarginBounds {
			get { return wordWrapMarginBounds; }
		}
	
		/// <summary>
		/// Queues a move of the pixels in <paramref name="bounds"/>; it is carried out by repainting the area.
		/// </summary>
		internal void AddPendingScrollOperation(Rectangle bounds, int xDelta, int yDelta) {
			InvalidateCore(bounds);
		}

		/// <summary>
		/// Queues a move of the pixels in <paramref name="bounds"/> in one direction; it is carried out by repainting the area.
		/// </summary>
		internal void AddPendingScrollOperation(Rectangle bounds, Orientation orientation, int delta) {
			InvalidateCore(bounds);
		}

		/// <summary>
		/// Queues the drawing of the caret in <paramref name="bounds"/>, done once the current paint has ended.
		/// </summary>
		internal void AddPendingGraphicsInversion(Rectangle bounds) {
			if ((!syntaxEditor.IsHandleCreated) || (!syntaxEditor.Caret.Visible))
				return;
			syntaxEditor.BeginInvoke(new MethodInvoker(delegate {
				if (syntaxEditor.IsDisposed || (!syntaxEditor.Caret.Visible))
					return;
				using (Graphics g = syntaxEditor.CreateGraphics()) {
					g.SetClip(textAreaBounds);
					using (SolidBrush brush = new SolidBrush(syntaxEditor.ForeColor.IsEmpty ? SystemColors.WindowText : syntaxEditor.ForeColor))
						g.FillRectangle(brush, bounds);
				}
			}));
		}

		/// <summary>
		/// Paints the text of a display line: the selection, then each character in the colors and font of the highlighting style
		/// of its token (matched brackets get the bracket highlighting style), and collapsed outlining nodes as a boxed text.
		/// </summary>
		private void DrawTextAreaDisplayLine(PaintEventArgs e, Rectangle bounds, DocumentLine documentLine, DisplayLine displayLine, EditPositionRange selectionRange, ref int lastDocLineIndex) {
			if (documentLine == null)
				return;
			// Only the invalidated part is painted (on Unix the paint clip is not kept by the graphics)
			e.Graphics.IntersectClip(e.ClipRectangle);
			Document document = syntaxEditor.Document;
			DisplayLineLayout layout = displayLines.GetLayout(displayLine.Index);
			int x0 = this.TextStartX;
			Color defaultForeColor = (syntaxEditor.ForeColor.IsEmpty ? SystemColors.WindowText : syntaxEditor.ForeColor);
			StringFormat format = StringFormat.GenericTypographic;

			// The selected characters of the line: an offset range for stream selections, a character range for block ones
			bool isBlock = (selection.Mode == SelectionModes.Block);
			TextRange selectedOffsets = selection.TextRange.NormalizedTextRange;
			int blockFirst = Math.Min(selectionRange.StartPosition.Character, selectionRange.EndPosition.Character);
			int blockLast = Math.Max(selectionRange.StartPosition.Character, selectionRange.EndPosition.Character);
			bool lineInSelection = (!selectionRange.IsZeroLength) && (displayLine.Index >= selectionRange.FirstPosition.Line) && (displayLine.Index <= selectionRange.LastPosition.Line);
			Color selectionBackColor = (hasFocus ? SystemColors.Highlight : SystemColors.ControlLight);

			// Line end of a stream selection that goes on to the next line
			if (lineInSelection && (!isBlock) && (displayLine.Index < selectionRange.LastPosition.Line)) {
				int endX = x0 + layout.EndCharLeftX;
				using (SolidBrush brush = new SolidBrush(selectionBackColor))
					e.Graphics.FillRectangle(brush, new Rectangle(endX, bounds.Top, syntaxEditor.CharacterWidth, bounds.Height));
			}

			Font[] fonts = new Font[4];
			try {
				for (int index = 0; index < layout.Count; index++) {
					CharacterLayout charLayout = layout[index];
					Rectangle charBounds = new Rectangle(x0 + charLayout.Left, bounds.Top, charLayout.Width, bounds.Height);
					if (charBounds.Right < e.ClipRectangle.Left)
						continue;
					if (charBounds.Left > e.ClipRectangle.Right)
						break;
					bool selected = lineInSelection && (isBlock ? ((index >= blockFirst) && (index < blockLast)) : ((charLayout.Offset >= selectedOffsets.StartOffset) && (charLayout.Offset < selectedOffsets.EndOffset)));

					if (charLayout.IsOutliningContraction) {
						// A collapsed outlining node
						OutliningNode node = displayLines.GetOutliningNode(displayLine.Index, charLayout.Offset);
						HighlightingStyle collapsedStyle = syntaxEditor.RenderingCache.CollapsibleTextHighlightingStyle;
						Color collapsedColor = (collapsedStyle.ForeColor.IsEmpty ? defaultForeColor : collapsedStyle.ForeColor);
						if (selected) {
							using (SolidBrush brush = new SolidBrush(selectionBackColor))
								e.Graphics.FillRectangle(brush, charBounds);
						}
						using (Pen pen = new Pen(collapsedColor))
							e.Graphics.DrawRectangle(pen, charBounds.Left, charBounds.Top, Math.Max(1, charBounds.Width - 1), charBounds.Height - 1);
						using (SolidBrush brush = new SolidBrush(selected ? SystemColors.HighlightText : collapsedColor))
							e.Graphics.DrawString((node != null ? node.GetCollapsedText() : "..."), syntaxEditor.Font, brush, charBounds.Left + 1, charBounds.Top, format);
						continue;
					}

					IToken token = document.Tokens.GetTokenAtOffset(charLayout.Offset);
					HighlightingStyle style = (token != null ? document.Language.GetHighlightingStyleInternal(token) : null);
					Color backColor = ((style != null) ? style.BackColor : Color.Empty);
					if (syntaxEditor.BracketHighlightingVisible && (token != null) && bracketHighlighting.IsHighlightedBracket(token) && (!syntaxEditor.RenderingCache.BracketHighlightingStyle.BackColor.IsEmpty))
						backColor = syntaxEditor.RenderingCache.BracketHighlightingStyle.BackColor;
					if (selected)
						backColor = selectionBackColor;
					if (!backColor.IsEmpty) {
						using (SolidBrush brush = new SolidBrush(backColor))
							e.Graphics.FillRectangle(brush, charBounds);
					}

					char ch = document[charLayout.Offset];
					if (char.IsWhiteSpace(ch))
						continue;
					int fontIndex = (((style != null) && (style.Bold == QuaneniaSoftware.ComponentModel.DefaultableBoolean.True)) ? 1 : 0) | (((style != null) && (style.Italic == QuaneniaSoftware.ComponentModel.DefaultableBoolean.True)) ? 2 : 0);
					if (fonts[fontIndex] == null)
						fonts[fontIndex] = new Font(syntaxEditor.Font, (FontStyle)fontIndex);
					Color foreColor = (selected ? SystemColors.HighlightText : (((style != null) && (!style.ForeColor.IsEmpty)) ? style.ForeColor : defaultForeColor));
					using (SolidBrush brush = new SolidBrush(foreColor))
						e.Graphics.DrawString(ch.ToString(), fonts[fontIndex], brush, charBounds.Left, charBounds.Top, format);
				}
			}
			finally {
				foreach (Font font in fonts) {
					if (font != null)
						font.Dispose();
				}
			}
			lastDocLineIndex = displayLine.DocumentLineIndex;
		}
}
}
