using System;
using System.Collections;
using System.Text;
using QuaneniaSoftware.Drawing;
using QuaneniaSoftware.SyntaxEditor.Commands;
using Range = QuaneniaSoftware.Drawing.Range;
namespace QuaneniaSoftware.SyntaxEditor
{
	/// <summary>Represents a text selection in an <see cref="EditorView" />.</summary>
	public class Selection
	{
		// Fields
		private Stack codeBlockSelectionHistory;
		private EditPositionRange cachedEditPositionRange = EditPositionRange.Empty;
		private int endOffsetVirtualCharDisplacement;
		private int endOffsetVirtualLineDisplacement;
		private byte eventSuspensionCount;
		private TextRange findReplaceSelectionTextRange = TextRange.Deleted;
		private int hangingXPosition;
		private bool isFindReplaceSelection;
		private DocumentPosition lastCaretDocumentPosition = DocumentPosition.Zero;
		private SelectionModes mode = SelectionModes.ContinuousStream;
		private bool preventLossOfFocus;
		private int startOffsetVirtualCharDisplacement;
		private int startOffsetVirtualLineDisplacement;
		private TextRange textRange = new TextRange(0);
		private EditorView view;

		// Internal Events/Delegates
		internal event SelectionEventHandler SelectionChanged;

		// Public Constructors

		/// <summary>Initializes a new instance of the <see cref="Selection" /> class using the specified <see cref="EditorView" />.</summary>
		/// <param name="view">The <see cref="EditorView" /> associated with the <see cref="Selection" />.</param>
		public Selection(EditorView view)
		{
			this.view = view;
		}
		/// <summary>
		/// Selects the specified text range (will not create a code block selection history).
		/// </summary>
		/// <param name="newTextRange">The text range to select.</param>
		internal void BasicSelectRange(TextRange newTextRange)
		{
			this.BasicSelectRange(newTextRange, SelectionModes.ContinuousStream, true);
		}

		/// <summary>
		/// Selects the specified text range (will not create a code block selection history).
		/// </summary>
		/// <param name="newTextRange">The text range to select.</param>
		/// <param name="mode">A <see cref="SelectionModes" /> indicating how to select text.</param>
		/// <exception cref="ArgumentException">The selection mode must be set to either ContinuousStream or Block.</exception>
		internal void BasicSelectRange(TextRange newTextRange, SelectionModes mode)
		{
			this.BasicSelectRange(newTextRange, mode, true);
		}

		/// <summary>
		/// Selects the specified text range (will not create a code block selection history).
		/// </summary>
		/// <param name="newTextRange">The text range to select.</param>
		/// <param name="mode">A <see cref="SelectionModes" /> indicating how to select text.</param>
		/// <param name="clearCodeBlockSelectionHistory">Whether the code block selection history should be cleared.</param>
		/// <exception cref="ArgumentException">The selection mode must be set to either ContinuousStream or Block.</exception>
		internal void BasicSelectRange(TextRange newTextRange, SelectionModes mode, bool clearCodeBlockSelectionHistory)
		{
			newTextRange.AdjustForDocument(this.view.SyntaxEditor.Document);
			this.BasicSelectRange(newTextRange, 0, 0, 0, 0, mode, clearCodeBlockSelectionHistory);
		}

		/// <summary>
		/// Selects the specified edit position range (will not create a code block selection history).
		/// </summary>
		/// <param name="editPositionRange">An <see cref="EditPositionRange" /> to select.</param>
		internal void BasicSelectRange(EditPositionRange editPositionRange)
		{
			this.BasicSelectRange(editPositionRange, this.mode);
		}

		/// <summary>
		/// Selects the specified edit position range (will not create a code block selection history).
		/// </summary>
		/// <param name="editPositionRange">An <see cref="EditPositionRange" /> to select.</param>
		/// <param name="mode">A <see cref="SelectionModes" /> indicating how to select text.</param>
		/// <exception cref="ArgumentException">The selection mode must be set to either ContinuousStream or Block.</exception>
		internal void BasicSelectRange(EditPositionRange editPositionRange, SelectionModes mode)
		{
			int startOffset, endOffset;
			int virtualLineDisplacementStart, virtualCharDisplacementStart;
			int virtualLineDisplacementEnd, virtualCharDisplacementEnd;

			// Get data to construct the text range
			if (editPositionRange.StartPosition.Line >= this.view.DisplayLines.Count) 
			{
				// A start line past the last display line is stored as the document end plus a
				// virtual line count; GetEditPosition turns it back into a line. Example: 10
				// display lines and line 12 give displacement 12 - 10 + 1 = 3, and 10 + 3 - 1 =
				// 12.
				startOffset = this.view.SyntaxEditor.Document.Length;
				virtualLineDisplacementStart = editPositionRange.StartPosition.Line - this.view.DisplayLines.Count + 1;
				virtualCharDisplacementStart = editPositionRange.StartPosition.Character;
			}
			else {
				DisplayLineLayout startingDisplayLineLayout = this.view.DisplayLines.GetLayout(editPositionRange.StartPosition.Line);
				// A character past the real end of the line is stored as the line's end offset
				// plus the extra columns. Example: a layout with 5 characters and character 8
				// gives a virtual displacement of 3.
				if (startingDisplayLineLayout.IsVirtualChar(editPositionRange.StartPosition.Character)) 
				{
					startOffset = startingDisplayLineLayout.EndOffset;
					virtualLineDisplacementStart = 0;
					virtualCharDisplacementStart = editPositionRange.StartPosition.Character - startingDisplayLineLayout.Count;
				}
				else {
					int characterIndex = editPositionRange.StartPosition.Character;
					startOffset = startingDisplayLineLayout[characterIndex].Offset;
					virtualLineDisplacementStart = 0;
					virtualCharDisplacementStart = 0;
				}
			}
			
			// The end position is converted by the same rules as the start position above.
			if (editPositionRange.EndPosition.Line >= this.view.DisplayLines.Count) 
			{
				endOffset = this.view.SyntaxEditor.Document.Length;
				virtualLineDisplacementEnd = editPositionRange.EndPosition.Line - this.view.DisplayLines.Count + 1;
				virtualCharDisplacementEnd = editPositionRange.EndPosition.Character;
			}
			else 
			{
				DisplayLineLayout endingDisplayLineLayout = this.view.DisplayLines.GetLayout(editPositionRange.EndPosition.Line);
				if (endingDisplayLineLayout.IsVirtualChar(editPositionRange.EndPosition.Character)) 
				{
					endOffset = endingDisplayLineLayout.EndOffset;
					virtualLineDisplacementEnd = 0;
					virtualCharDisplacementEnd = editPositionRange.EndPosition.Character - endingDisplayLineLayout.Count;
				}
				else 
				{
					int characterIndex = editPositionRange.EndPosition.Character;
					endOffset = endingDisplayLineLayout[characterIndex].Offset;
					virtualLineDisplacementEnd = 0;
					virtualCharDisplacementEnd = 0;
				}
			}
			
			// Call internal select
			this.BasicSelectRange(new TextRange(startOffset, endOffset), virtualLineDisplacementStart, virtualCharDisplacementStart, virtualLineDisplacementEnd, virtualCharDisplacementEnd, mode, true);
		}

		/// <summary>
		/// Selects the specified text range (will not create a code block selection history).
		/// </summary>
		/// <param name="newTextRange">The text range to select.</param>
		/// <param name="newStartOffsetVirtualLineDisplacement">A new value for the <see cref="startOffsetVirtualLineDisplacement" /> field.</param>
		/// <param name="newStartOffsetVirtualCharDisplacement">A new value for the <see cref="startOffsetVirtualCharDisplacement" /> field.</param>
		/// <param name="newEndOffsetVirtualLineDisplacement">A new value for the <see cref="endOffsetVirtualLineDisplacement" /> field.</param>
		/// <param name="newEndOffsetVirtualCharDisplacement">A new value for the <see cref="endOffsetVirtualCharDisplacement" /> field.</param>
		/// <param name="mode">A <see cref="SelectionModes" /> indicating how to select text.</param>
		/// <param name="clearCodeBlockSelectionHistory">Whether the code block selection history should be cleared.</param>
		/// <exception cref="ArgumentException">The selection mode must be set to either ContinuousStream or Block.</exception>
		private void BasicSelectRange(TextRange newTextRange, int newStartOffsetVirtualLineDisplacement, int newStartOffsetVirtualCharDisplacement, int newEndOffsetVirtualLineDisplacement, int newEndOffsetVirtualCharDisplacement, SelectionModes mode, bool clearCodeBlockSelectionHistory)
		{
			// Clear code block selection history if necessary
			if (clearCodeBlockSelectionHistory) 
				this.codeBlockSelectionHistory = null;

			// Clear the find/replace selection text range if necessary
			if (!this.isFindReplaceSelection) 
				this.findReplaceSelectionTextRange = TextRange.Deleted;
			
			// Make sure a valid selection mode was passed
			if ((mode != SelectionModes.ContinuousStream) && (mode != SelectionModes.Block))
				throw new ArgumentException("The selection mode must be set to either ContinuousStream or Block.");
			
			// Ensure that we are not on a low surrogate pair offset
			if (newTextRange.AbsoluteLength > 0) 
			{
				// A collapsed or forward range must not start or end between the two halves of a
				// surrogate pair, so an offset on a low surrogate is moved one character forward;
				// this applies only when the position has no virtual displacement, because a
				// virtual position is already past the line's real text.
				if (char.IsLowSurrogate(this.view.SyntaxEditor.Document[newTextRange.StartOffset]) && (newStartOffsetVirtualLineDisplacement == 0) && (newStartOffsetVirtualCharDisplacement == 0))
					newTextRange = new TextRange(newTextRange.StartOffset + 1, newTextRange.EndOffset);
				
				// The end offset is checked the same way as the start; the length test above means
				// this runs only for a non-empty range, so a collapsed caret is moved once rather
				// than twice.
				if (char.IsLowSurrogate(this.view.SyntaxEditor.Document[newTextRange.EndOffset]) && (newEndOffsetVirtualLineDisplacement == 0) && (newEndOffsetVirtualCharDisplacement == 0))
					newTextRange = new TextRange(newTextRange.StartOffset, newTextRange.EndOffset + 1);
			}
			else {
				// For a zero-length range only one offset exists, and both ends are moved together
				// so the caret stays collapsed.
				if (char.IsLowSurrogate(this.view.SyntaxEditor.Document[newTextRange.StartOffset]) && (newStartOffsetVirtualLineDisplacement == 0) && (newStartOffsetVirtualCharDisplacement == 0))
					newTextRange = new TextRange(newTextRange.StartOffset + 1);
			}

			// Leave if there's no change
			if ((this.textRange == newTextRange) && (this.startOffsetVirtualLineDisplacement == newStartOffsetVirtualLineDisplacement) && (this.startOffsetVirtualCharDisplacement == newStartOffsetVirtualCharDisplacement) && (this.endOffsetVirtualLineDisplacement == newEndOffsetVirtualLineDisplacement) && (this.endOffsetVirtualCharDisplacement == newEndOffsetVirtualCharDisplacement) && (this.mode == mode)) 
				return;

			// Determine whether an event is needed
			EditPositionRange repaintEditPositionRange;
			// The old range is read before any field is updated below, because this property is
			// computed from the current fields.
			EditPositionRange oldEditPositionRange = this.EditPositionRange;
			// The new range is converted to edit positions before it is stored, so that the old
			// and new ranges can be compared to find the area to repaint.
			EditPositionRange newEditPositionRange = new EditPositionRange(this.GetEditPosition(newTextRange.StartOffset, newStartOffsetVirtualLineDisplacement, newStartOffsetVirtualCharDisplacement), this.GetEditPosition(newTextRange.EndOffset, newEndOffsetVirtualLineDisplacement, newEndOffsetVirtualCharDisplacement));
			// Repaint rules: caret to caret repaints only the new caret; a change to or from a
			// collapsed selection repaints the side that has length; a stream selection keeping
			// its anchor repaints only between the old and new ends; anything else repaints the
			// union of both ranges.
			if (oldEditPositionRange.IsZeroLength && newEditPositionRange.IsZeroLength) 
				repaintEditPositionRange = newEditPositionRange;
			else if (newEditPositionRange.IsZeroLength) 
				repaintEditPositionRange = oldEditPositionRange.NormalizedEditPositionRange;
			else if (oldEditPositionRange.IsZeroLength) 
				repaintEditPositionRange = newEditPositionRange.NormalizedEditPositionRange;
			else if ((oldEditPositionRange.StartPosition == newEditPositionRange.StartPosition) && (mode != SelectionModes.Block)) 
			{
				// Each selection border colour is tested against Color.Empty; if either one is
				// set, a border is drawn and the repaint must reach one line beyond the changed
				// ends.
				bool drawBorder = this.view.SyntaxEditor.RendererResolved.SelectionFocusedBorderColor != System.Drawing.Color.Empty || this.view.SyntaxEditor.RendererResolved.SelectionUnfocusedBorderColor != System.Drawing.Color.Empty;
				// The end moved above the anchor, so the repaint is widened one line further down.
				if (drawBorder && (newEditPositionRange.EndPosition.Line < newEditPositionRange.StartPosition.Line)) 
				{
					EditPosition first = EditPosition.First(oldEditPositionRange.EndPosition, newEditPositionRange.EndPosition);
					EditPosition last = EditPosition.Last(oldEditPositionRange.EndPosition, newEditPositionRange.EndPosition);
					// Example: old end on line 4 and new end on line 2 repaints from line 2 down
					// to line 5.
					repaintEditPositionRange = new EditPositionRange(first, new EditPosition(last.Line + 1, last.Character));
				}
				else if (drawBorder && (newEditPositionRange.EndPosition.Line > newEditPositionRange.StartPosition.Line)) {
					EditPosition first = EditPosition.First(oldEditPositionRange.EndPosition, newEditPositionRange.EndPosition);
					EditPosition last = EditPosition.Last(oldEditPositionRange.EndPosition, newEditPositionRange.EndPosition);
					// Example: old end on line 3 and new end on line 6 repaints from line 2 down
					// to line 6.
					repaintEditPositionRange = new EditPositionRange(new EditPosition(first.Line - 1, first.Character), last);
				}
				else {
					repaintEditPositionRange = new EditPositionRange(EditPosition.First(oldEditPositionRange.EndPosition, newEditPositionRange.EndPosition), EditPosition.Last(oldEditPositionRange.EndPosition, newEditPositionRange.EndPosition));
				}
			}
			else 
				repaintEditPositionRange = EditPositionRange.Union(oldEditPositionRange, newEditPositionRange);
			
			// Update the local data
			this.textRange = newTextRange.Clone();
			this.startOffsetVirtualLineDisplacement = newStartOffsetVirtualLineDisplacement;
			this.startOffsetVirtualCharDisplacement = newStartOffsetVirtualCharDisplacement;
			this.endOffsetVirtualLineDisplacement = newEndOffsetVirtualLineDisplacement;
			this.endOffsetVirtualCharDisplacement = newEndOffsetVirtualCharDisplacement;
			this.mode = mode;
			// Loss of focus is blocked only when this selection was set while it was in
			// find/replace mode.
			this.preventLossOfFocus = this.isFindReplaceSelection;
			// Any selection change resets where the next find begins.
			this.view.FindReplace.ResetSearchStartOffset();
			
			// While events are suspended, repaint areas pile up in one cached range that spans
			// every change, so ResumeEvents can raise a single merged event.
			if (this.EventsSuspended) 
			{
				// The first change made during a suspension gives the cached range its starting
				// value.
				if (this.cachedEditPositionRange.IsEmpty)
					this.cachedEditPositionRange = repaintEditPositionRange;
				else 
					this.cachedEditPositionRange = new EditPositionRange(EditPosition.First(this.cachedEditPositionRange.StartPosition, repaintEditPositionRange.StartPosition), EditPosition.Last(this.cachedEditPositionRange.EndPosition, repaintEditPositionRange.EndPosition));
			}
			else 
				this.OnSelectionChanged(new SelectionEventArgs(this, repaintEditPositionRange));
		}

		/// <summary>Contracts the current code block selection.</summary>
		/// <returns>true if the selection was able to be contracted; otherwise, false.</returns>
		internal bool CodeBlockContract()
		{
			if (this.codeBlockSelectionHistory != null) 
			{
				// Restore the selection
				TextRange lastSelectionTextRange = (TextRange)this.codeBlockSelectionHistory.Pop();
				// The history is dropped when it empties, so a further contract returns false.
				if (this.codeBlockSelectionHistory.Count == 0) 
					this.codeBlockSelectionHistory = null;
				// The history is not cleared, so repeated contracts step back through earlier
				// expansions.
				this.BasicSelectRange(lastSelectionTextRange, SelectionModes.ContinuousStream, false);

				return true;
			}
			return false;
		}

		/// <summary>Collapses the selection to the left.</summary>
		internal void CollapseLeft()
		{
			this.StartEditPosition = this.FirstEditPosition;
		}

		/// <summary>Collapses the selection to the right.</summary>
		internal void CollapseRight()
		{
			this.StartEditPosition = this.LastEditPosition;
		}

		/// <summary>Finds the hanging character for the specified display line.</summary>
		/// <param name="displayLineIndex">The zero-based index of the display line.</param>
		/// <returns>The hanging character index on the specified display line.</returns>
		internal int FindHangingCharacterIndexForLine(int displayLineIndex)
		{
			// Best fit is allowed to land in virtual space when virtual space at line end is
			// enabled, in block mode, or when the line is not a virtual line.
			return this.view.DisplayLines.GetLayout(displayLineIndex).IndexOfXLocationBestFit(this.hangingXPosition, this.view.SyntaxEditor.VirtualSpaceAtLineEndEnabled || (this.mode == SelectionModes.Block) || (!this.view.DisplayLines.IsVirtualLine(displayLineIndex)));
		}

		/// <summary>Finds the hanging offset for the specified display line.</summary>
		/// <param name="displayLineIndex">The zero-based index of the display line.</param>
		/// <returns>The hanging offset on the specified display line.</returns>
		internal int FindHangingOffsetForLine(int displayLineIndex)
		{
			DisplayLineLayout layout = this.view.DisplayLines.GetLayout(displayLineIndex);
			// Unlike FindHangingCharacterIndexForLine, this never lands in virtual space, because
			// the result must be a real document offset.
			return layout[layout.IndexOfXLocationBestFit(this.hangingXPosition, false)].Offset;
		}

		/// <summary>Gets or sets the text range for the selection used by the Find and Replace features when performing find and replace in selection.</summary>
		/// <value>A <see cref="TextRange" /> for the selection used by the Find and Replace features when performing find and replace in selection.</value>
		internal TextRange FindReplaceSelectionTextRange
		{
			get
			{
				// When no range is set, the current normalized selection is taken on first read
				// and kept until the next selection change outside find/replace mode clears it.
				if (this.findReplaceSelectionTextRange.IsDeleted)
					this.findReplaceSelectionTextRange = this.TextRange.NormalizedTextRange;
				return this.findReplaceSelectionTextRange;
			}
			set
			{
				this.findReplaceSelectionTextRange = value;
			}
		}
		
		/// <summary>Gets whether or not this text range is set.</summary>
		/// <value>true if the FindReplaceSelectionTextRange is set; otherwise, false.</value>
		internal bool FindReplaceSelectionTextRangeIsSet
		{
			get
			{
				return !this.findReplaceSelectionTextRange.IsDeleted;
			}
		}
		
		/// <summary>Gets the block selection ranges.</summary>
		/// <param name="text">A <see cref="StringBuilder" /> to contain the text of the block selection ranges.</param>
		/// <param name="quitIfReadOnly">Whether to quit immediately if any of the ranges are read-only.</param>
		/// <param name="allowWholeLines">Whether whole lines should be returned if the selection has no length.</param>
		/// <param name="minimumLines">The minimum number of lines that should return.  Extra lines are filled with zero length character ranges.</param>
		/// <returns>An array of <see cref="Range" /> objects.</returns>
		internal Range[] GetBlockSelectionRanges(StringBuilder text, bool quitIfReadOnly, bool allowWholeLines, int minimumLines)
		{
			EditPositionRange range = this.EditPositionRange;
			EditPosition firstPosition = range.FirstPosition;
			EditPosition lastPosition = range.LastPosition;
			
			DisplayLineLayout displayLineLayout = this.view.DisplayLines.GetLayout(firstPosition.Line);
			DisplayLineLayout displayLineLayout2 = this.view.DisplayLines.GetLayout(lastPosition.Line);
			
			// Block columns come from the pixel left edges of the two corner characters,
			// normalized so Min is left of Max however the block was drawn.
			Range x = new Range(displayLineLayout[firstPosition.Character].Left, displayLineLayout2[lastPosition.Character].Left);
			x.Normalize();
			
			// At least minimumLines ranges are returned; lines past the selection get zero-width
			// ranges at the left column.
			Range[] ranges = new Range[System.Math.Max(range.Lines, minimumLines)];
			
			// A zero-width block with allowWholeLines covers whole lines from the first line's
			// start to the last line's end.
			if (allowWholeLines && (x.Length == 0)) 
			{
				// Handle start and ending offsets
				int startOffset = this.view.DisplayLines[firstPosition.Line].StartOffset;
				int endOffset = this.view.DisplayLines[lastPosition.Line].EndOffset;
				
				// Range is read-only
				if (quitIfReadOnly && this.view.SyntaxEditor.Document.IsTextRangeReadOnly(new TextRange(startOffset, endOffset)))
					return null;

				// Get the text
				if ((text != null) && (startOffset != endOffset)) 
					text.Append(this.view.SyntaxEditor.Document.GetSubstring(new TextRange(startOffset, endOffset)));

				// Set the whole line ranges
				for (int i = 0; i < ranges.Length; i++) 
				{
					ranges[i] = new Range(0, 0x7FFF);
				}
			}
			else 
			{
				for (int j = 0; j < ranges.Length; j++) 
				{
					// Each line's columns are found again from pixel positions, because character
					// indexes at one X can differ between lines.
					DisplayLineLayout displayLineLayout3 = this.view.DisplayLines.GetLayout(firstPosition.Line + j);
					
					int startPosition = displayLineLayout3.IndexOfXLocationBestFit(x.Min, true);
					int endPosition = (j < range.Lines) ? displayLineLayout3.IndexOfXLocationBestFit(x.Max, true) : startPosition;
					ranges[j] = new Range(startPosition, endPosition);
					
					if (quitIfReadOnly) 
					{
						if (this.view.SyntaxEditor.Document.IsTextRangeReadOnly(new TextRange(displayLineLayout3[startPosition].Offset, displayLineLayout3[endPosition].Offset))) 
							return null;
					}

					if (text != null) 
					{
						if (startPosition != endPosition) 
							text.Append(this.view.SyntaxEditor.Document.GetSubstring(new TextRange(displayLineLayout3[startPosition].Offset, displayLineLayout3[endPosition].Offset)));

						// Line texts are joined with "\r\n", with no line break after the last
						// line.
						if (j < (ranges.Length - 1)) 
							text.Append("\r\n");
					}
				}
			}

			return ranges;
		}
		
		/// <summary>Gets the text ranges for the block selection.</summary>
		/// <param name="quitIfReadOnly">Whether to quit immediately if any of the ranges are read-only.</param>
		/// <returns>An array of <see cref="TextRange" /> objects.</returns>
		internal TextRange[] GetBlockSelectionTextRanges(bool quitIfReadOnly)
		{
			EditPositionRange range = this.EditPositionRange;
			EditPosition firstPosition = range.FirstPosition;
			EditPosition lastPosition = range.LastPosition;
			
			DisplayLineLayout displayLineLayout = this.view.DisplayLines.GetLayout(firstPosition.Line);
			DisplayLineLayout displayLineLayout2 = this.view.DisplayLines.GetLayout(lastPosition.Line);
			
			Range x = new Range(displayLineLayout[firstPosition.Character].Left, displayLineLayout2[lastPosition.Character].Left);
			x.Normalize();
			
			TextRange[] textRanges = new TextRange[range.Lines];
			
			// A zero-width block gives the same whole-line span, repeated once for each line.
			if (x.Length == 0) 
			{
				// Handle start and ending offsets
				int startOffset = this.view.DisplayLines[firstPosition.Line].StartOffset;
				int endOffset = this.view.DisplayLines[lastPosition.Line].EndOffset;
				
				// Range is read-only
				if (quitIfReadOnly && this.view.SyntaxEditor.Document.IsTextRangeReadOnly(new TextRange(startOffset, endOffset)))
					return null;
				
				// Set the ranges
				for (int i = 0; i < textRanges.Length; i++) 
				{
					textRanges[i] = new TextRange(startOffset, endOffset);
				}
			}
			else 
			{
				for (int j = 0; j < textRanges.Length; j++) 
				{
					DisplayLineLayout displayLineLayout3 = this.view.DisplayLines.GetLayout(firstPosition.Line + j);
					
					int startPosition = displayLineLayout3.IndexOfXLocationBestFit(x.Min, true);
					int endPosition = (j < range.Lines) ? displayLineLayout3.IndexOfXLocationBestFit(x.Max, true) : startPosition;
					// Each line's text range is built from the offsets at the block's left and
					// right pixel edges.
					textRanges[j] = new TextRange(displayLineLayout3[startPosition].Offset, displayLineLayout3[endPosition].Offset);
					
					if (quitIfReadOnly) 
					{
						if (this.view.SyntaxEditor.Document.IsTextRangeReadOnly(new TextRange(displayLineLayout3[startPosition].Offset, displayLineLayout3[endPosition].Offset))) 
							return null;
					}
				}
			}

			return textRanges;
		}

		/// <summary>Gets the edit position based on the specified offset and virtual displacements.</summary>
		/// <param name="offset">An offset.</param>
		/// <param name="virtualLineDisplacement">The virtual line displacement.</param>
		/// <param name="virtualCharDisplacement">The virtual character displacement.</param>
		/// <returns>An <see cref="EditPosition" />.</returns>
		internal EditPosition GetEditPosition(int offset, int virtualLineDisplacement, int virtualCharDisplacement)
		{
			// The edit position is rebuilt from the offset on every call, so it follows current
			// line layouts and is never cached.
			EditPosition position = this.view.OffsetToPosition(offset);
			// A negative character from the offset lookup is clamped to column 0.
			if (position.Character < 0)
				position = new EditPosition(position.Line, 0);
			
			// Any virtual line displacement makes the offset irrelevant; the line counts on from
			// the last display line, and the character is the virtual displacement alone.
			if (virtualLineDisplacement > 0) 
				return new EditPosition(this.view.DisplayLines.Count + virtualLineDisplacement - 1, virtualCharDisplacement);
			// Without virtual lines the virtual character displacement is added to the real
			// column, which covers positions past the line end.
			return new EditPosition(position.Line, position.Character + virtualCharDisplacement);
		}
		
		/// <summary>Gets the selection range for the specified display line.</summary>
		/// <param name="selectionEditPositionRange">The selection <see cref="EditPositionRange" />.</param>
		/// <param name="lineLayout">A <see cref="DisplayLineLayout" />.</param>
		/// <param name="displayLineIndex">The zero-based index of the display line.</param>
		/// <returns>A <see cref="Range" /> indicating the selection range for the specified display line.</returns>
		internal Range GetSelectionRangeForDisplayLine(EditPositionRange selectionEditPositionRange, DisplayLineLayout lineLayout, int displayLineIndex)
		{
			Range range = Range.Empty;
			// Lines outside the selection get Range.Empty.
			if ((selectionEditPositionRange.StartPosition.Line <= displayLineIndex) && (selectionEditPositionRange.EndPosition.Line >= displayLineIndex)) 
			{
				if (this.mode == SelectionModes.Block) 
				{
					// Get layout for the start and end characters
					EditPosition startEditPosition = selectionEditPositionRange.FirstPosition;
					EditPosition endEditPosition = selectionEditPositionRange.LastPosition;
					DisplayLineLayout startDisplayLineLayout = this.view.DisplayLines.GetLayout(startEditPosition.Line);
					DisplayLineLayout endDisplayLineLayout = this.view.DisplayLines.GetLayout(endEditPosition.Line);
				
					// Get the left for the start and end characters
					int startLeft = startDisplayLineLayout[startEditPosition.Character].Left;
					int endLeft = endDisplayLineLayout[endEditPosition.Character].Left;
				
					if (startLeft == endLeft) 
					{
						if (startEditPosition.Line == endEditPosition.Line) 
						{
							// Up/down pressed at start or end of line
							range.Min = lineLayout.IndexOfXLocationBestFit(startLeft, true);
							range.Max = range.Min;
						}
						else 
						{
							// Simple box selection single vertical line
							range.Min = lineLayout.IndexOfXLocationBestFit(startLeft, true);
							range.Max = range.Min;
						}
					}
					else 
					{
						range.Min = lineLayout.IndexOfXLocationBestFit(startLeft, true);
						range.Max = lineLayout.IndexOfXLocationBestFit(endLeft, true);
						range.Normalize();
					}
				}
				else 
				{
					// In stream mode the first line starts at the selection's start character and
					// any other line starts at column 0.
					range.Min = (selectionEditPositionRange.StartPosition.Line == displayLineIndex) ? selectionEditPositionRange.StartPosition.Character : 0;

					// Virtual space at line end breaks selection computations
					if (this.view.SyntaxEditor.VirtualSpaceAtLineEndEnabled) 
					{
						// With virtual space enabled, middle lines are selected to column 0x7FFF
						// instead of the layout width.
						range.Max = (selectionEditPositionRange.EndPosition.Line == displayLineIndex) ? selectionEditPositionRange.EndPosition.Character : 0x7FFF;

					} 
					else 
					{
						// Without virtual space, middle lines end one past the layout's character
						// count.
						range.Max = (selectionEditPositionRange.EndPosition.Line == displayLineIndex) ? selectionEditPositionRange.EndPosition.Character : lineLayout.Count + 1;
					}
				}
			}
			return range;
		}
		
		/// <summary>Gets an array of character ranges in the selection, optionally appending the actual selection text to a provided StringBuilder.</summary>
		/// <param name="text">A <see cref="StringBuilder" /> to contain the text of the selection.</param>
		/// <param name="quitIfReadOnly">Whether to quit immediately if the selection is read-only.</param>
		/// <returns>An array of <see cref="Range" />.</returns>
		internal Range[] GetSelectionRanges(StringBuilder text, bool quitIfReadOnly)
		{
			// Block mode returns one range per line; text and read-only checks are done per line.
			if (this.mode == SelectionModes.Block)
				return this.GetBlockSelectionRanges(text, quitIfReadOnly, false, 1);

			// See if the selection is read-only
			if (quitIfReadOnly && this.view.SyntaxEditor.Document.IsTextRangeReadOnly(this.textRange.NormalizedTextRange)) 
				return null;

			// Get the text
			if ((text != null) && (this.Length > 0)) 
				text.Append(this.view.SyntaxEditor.Document.GetSubstring(this.textRange.NormalizedTextRange));

			// Construct the ranges
			Range[] ranges = new Range[this.EditPositionRange.Lines];
			// A single-line selection spans first to last character; a multi-line one starts at
			// the first character on its first line, ends at the last character on its last line,
			// and uses 0 to 0x7FFF for every line between.
			ranges[0] = new Range(this.FirstEditPosition.Character, (ranges.Length > 1) ? 0x7FFF : this.LastEditPosition.Character);
			for (int i = 1; i < (ranges.Length - 1); i++) 
			{
				ranges[i] = new Range(0, 0x7FFF);
			}
			if (ranges.Length > 1) 
				ranges[ranges.Length - 1] = new Range(0, this.LastEditPosition.Character);
			return ranges;
		}
		
		/// <summary>Gets or sets whether the selection is used by the Find and Replace features when performing find and replace in selection.</summary>
		/// <value>true if the selection is used by the Find and Replace features when performing find and replace in selection; otherwise, false.</value>
		public bool IsFindReplaceSelection
		{
			get
			{
				return this.isFindReplaceSelection;
			}
			set
			{
				this.isFindReplaceSelection = value;
			}
		}
		
		/// <summary>Notifies the selection that the document text has changed.</summary>
		/// <param name="e">A <see cref="DocumentModificationEventArgs" /> that contains the event data.</param>
		internal void NotifyDocumentTextChanged(DocumentModificationEventArgs e)
		{
			// Modification handling runs with events suspended, so the several SelectRange calls
			// below send only one merged SelectionChanged when the finally block resumes events.
			bool selectionMayBeNeedLateralUpdate = false;
			bool forceSelectionChangeEvent = false;
			
#region Adjust the find/replace selection if necessary
		// A find/replace range is shifted by every edit, whether or not this view's selection is
		// changed.
		if (this.isFindReplaceSelection) 
			this.findReplaceSelectionTextRange.AdjustForModification(e.Modification, true, true, false);
#endregion
			
			try 
			{
				this.SuspendEvents();
				
#region Pad zero length selection if deleting
				// A deletion at a collapsed caret repaints from the caret to column 0x7FFF of its
				// line, so text that moved left on that line is redrawn.
				if (e.Modification.HasFlag(DocumentModificationFlags.Delete) && this.IsZeroLength) 
				{
					if (this.cachedEditPositionRange.IsEmpty) 
					{
						EditPosition endEditPosition = this.EndEditPosition;
						this.cachedEditPositionRange = new EditPositionRange(endEditPosition, new EditPosition(endEditPosition.Line, 0x7FFF));
					}
					else 
					{
						// When a repaint range has already been cached, a full repaint event is
						// forced instead of widening the cached range.
						forceSelectionChangeEvent = true;
					}
				}
#endregion
				
#region Determine whether selection updates should be affected
				// Only the view that has focus moves its selection to the edit; any other view
				// keeps its selection and shifts it to follow the text.
				bool selectionAffected = this.view.SyntaxEditor.SelectedView == this.view;
				// An edit made through another, still living, EditorView never moves this view's
				// selection, even when this view is selected.
				if ((e.Modification.Source is WeakReference) && (((WeakReference)e.Modification.Source).IsAlive) && (((WeakReference)e.Modification.Source).Target is EditorView) && (!object.ReferenceEquals(((WeakReference)e.Modification.Source).Target, this.view))) 
					selectionAffected = false;
#endregion
				
#region Handle programatic text replacement
				// A programmatic replacement of all text puts the caret at offset 0, forces a full
				// repaint and scrolls to the caret after events resume.
				if (e.Modification.HasFlag(DocumentModificationFlags.ProgrammaticTextReplacement)) 
				{
					forceSelectionChangeEvent = true;
					selectionMayBeNeedLateralUpdate = true;
					this.StartOffset = 0;
				}
#endregion
				
#region Handle selection affected
				else if (selectionAffected && !e.Modification.HasFlag(DocumentModificationFlags.RetainSelection)) 
				{
					if (e.Modification.HasFlag(DocumentModificationFlags.Undo)) 
					{
						// Undoing a modification with no stored selection that inserted exactly
						// "\n" only places the caret at its start offset.
						if ((e.Modification.SelectionRange.IsDeleted) && (e.Modification.InsertedText.Equals("\n"))) 
						{
							this.StartOffset = e.Modification.StartOffset;
						}
						else if (!e.Modification.SelectionRange.IsDeleted) 
						{
							// An undo with a stored selection range restores that range.
							this.SelectRange(e.Modification.SelectionRange);
						}
						else 
						{
							// Without a stored range, the undo selects the text it brought back.
							this.SelectRange(new TextRange(e.Modification.StartOffset, e.Modification.InsertionEndOffset));
						}
					}
					else if (e.Modification.HasFlag(DocumentModificationFlags.Redo))
						this.StartOffset = e.Modification.InsertionEndOffset;
					else if (e.Modification.HasFlag(DocumentModificationFlags.Insert))
						this.StartOffset = e.Modification.InsertionEndOffset;
					else if (e.Modification.HasFlag(DocumentModificationFlags.Delete)) 
						this.StartOffset = e.Modification.StartOffset;
				}
#endregion
				
#region Handle a non-selection affected typing insert/delete
				else 
				{
					// changeStartLocalPositionOffset holds how far the deletion's start lies from
					// the selection's first offset; the insertion step below subtracts it when
					// shifting the selection.
					int changeStartLocalPositionOffset = 0;
					bool changeStartAtLocalPositionEnd = false;
					
					if (e.Modification.HasFlag(DocumentModificationFlags.Delete)) 
					{
						// A deletion fully before the selection shifts both ends left by the
						// deleted length. Example: selection 20-25 and 3 characters deleted at
						// 10-13 give 17-22.
						if (e.Modification.DeletionEndOffset <= this.FirstOffset) 
						{
							// This records that the deletion ended exactly at the selection start,
							// so an insertion at that same offset (a replace) moves the selection
							// forward.
							changeStartAtLocalPositionEnd = e.Modification.DeletionEndOffset == this.FirstOffset;
							this.SelectRange(new TextRange(this.FirstOffset - e.Modification.DeletedText.Length, this.LastOffset - e.Modification.DeletedText.Length));
						}
						else if ((e.Modification.StartOffset >= this.FirstOffset) && (e.Modification.DeletionEndOffset <= this.LastOffset)) 
						{
							changeStartLocalPositionOffset = e.Modification.StartOffset - this.FirstOffset;
							this.SelectRange(new TextRange(this.FirstOffset, this.LastOffset - e.Modification.DeletedText.Length));
						}
						else if (e.Modification.StartOffset < this.LastOffset) 
						{
							changeStartLocalPositionOffset = this.FirstOffset - e.Modification.StartOffset;
							this.SelectRange(new TextRange(Math.Min(this.EndOffset, this.view.SyntaxEditor.Document.Length)));
						}
					}
					
					if (e.Modification.HasFlag(DocumentModificationFlags.Insert)) 
					{
						// An insertion before the selection, or exactly at its start after a
						// replace, shifts both ends right by the inserted length, less the
						// recorded local offset.
						if ((changeStartAtLocalPositionEnd && (e.Modification.StartOffset == this.FirstOffset)) || (e.Modification.StartOffset < (this.FirstOffset + ((changeStartLocalPositionOffset > 0) ? 1 : 0)))) 
						{
							this.SelectRange(new TextRange(this.FirstOffset + e.Modification.InsertedText.Length - changeStartLocalPositionOffset, this.LastOffset + e.Modification.InsertedText.Length - changeStartLocalPositionOffset));
						}
						else if ((e.Modification.StartOffset >= (this.FirstOffset + 1)) && (e.Modification.StartOffset < this.LastOffset)) 
							this.SelectRange(new TextRange(this.FirstOffset, this.LastOffset + e.Modification.InsertedText.Length));
					}
				}
#endregion
			}
			finally 
			{
				// Events are resumed in finally so an exception while adjusting cannot leave the
				// selection suspended.
				this.ResumeEvents(forceSelectionChangeEvent);
				// The scroll happens after the event has been raised, so it uses the final caret
				// position.
				if (selectionMayBeNeedLateralUpdate)
					this.view.ScrollToCaret();
			}
		}

		/// <summary>Raises the <see cref="SelectionChanged" /> event.</summary>
		/// <param name="e">A <see cref="SelectionEventArgs" /> that contains the event data.</param>
		private void OnSelectionChanged(SelectionEventArgs e)
		{
			// Preserve the document position for the caret
			DocumentPosition endDocumentPosition = this.EndDocumentPosition;
			
			// Handle auto-casing on a previous line
			if (this.view.SyntaxEditor.Document.AutoCaseCorrectEnabled && ((endDocumentPosition.Line != this.lastCaretDocumentPosition.Line) && (this.lastCaretDocumentPosition.Line != -1) && (this.lastCaretDocumentPosition.Line < this.view.SyntaxEditor.Document.Lines.Count))) 
			{
				// Detect last modification occurred on the correct line
				if (!this.view.SyntaxEditor.Document.AutoCaseCorrectOnlyOnModification || ((this.view.SyntaxEditor.Document.LastModificationTextRange.StartOffset >= this.view.SyntaxEditor.Document.Lines.GetLineStartOffset(this.lastCaretDocumentPosition.Line)) && ((this.view.SyntaxEditor.Document.LastModificationTextRange.EndOffset <= this.view.SyntaxEditor.Document.Lines.GetLineEndOffset(this.lastCaretDocumentPosition.Line))))) 
				{
					// Case correct
					TextRange caseCorrectTextRange = this.view.SyntaxEditor.Document.CaseCorrectText(this.lastCaretDocumentPosition.Line, this.lastCaretDocumentPosition.Line);
					if (!caseCorrectTextRange.IsDeleted) 
					{
						EditPositionRange caseCorrectEditPositionRange = new EditPositionRange(this.view.OffsetToPosition(caseCorrectTextRange.StartOffset), this.view.OffsetToPosition(caseCorrectTextRange.EndOffset));
						// The corrected text is added to the repaint range, because it can lie
						// outside the selection change.
						e.RepaintEditPositionRange = EditPositionRange.Union(e.RepaintEditPositionRange, caseCorrectEditPositionRange);
						this.view.SyntaxEditor.InvalidateTextRange(caseCorrectTextRange);
					}
				}
			}
			
			// Set data and preserve document position for the caret
			e.SetData(this.lastCaretDocumentPosition, endDocumentPosition, this.view.GetCharacterColumn(this.EndEditPosition));
			this.lastCaretDocumentPosition = endDocumentPosition;
			
			if (SelectionChanged != null)
				SelectionChanged(this, e);
		}
		
		/// <summary>Gets whether the selection should prevent loss of focus from its owning view if <see cref="IsFindReplaceSelection" /> is true.</summary>
		/// <value>true if loss of focus should be prevented; otherwise, false.</value>
		internal bool PreventLossOfFocus
		{
			get
			{
				return this.preventLossOfFocus;
			}
		}
		
		/// <summary>Resumes events in the selection, optionally forcing an event to be raised.</summary>
		/// <param name="forceEvent">Whether to force an event to be raised.</param>
		internal void ResumeEvents(bool forceEvent)
		{
			// The count never drops below zero, so a spare ResumeEvents call does nothing.
			if (this.eventSuspensionCount > 0)
				this.eventSuspensionCount--;
			
			// When suspensions are nested, even a forced resume only widens the cached range to
			// cover everything, so the outer resume repaints all of it.
			if (this.EventsSuspended) 
			{
				if (forceEvent) 
					this.cachedEditPositionRange = new EditPositionRange(0, 0, 0x7FFFFFFF, 0x7FFF);
			}
			else 
			{
				if (forceEvent)
					this.OnSelectionChanged(new SelectionEventArgs(this, new EditPositionRange(0, 0, 0x7FFFFFFF, 0x7FFF)));
				else if (!this.cachedEditPositionRange.IsEmpty)
					this.OnSelectionChanged(new SelectionEventArgs(this, this.cachedEditPositionRange));
				// The cache is cleared after each outer resume, so the next suspension begins with
				// no range.
				this.cachedEditPositionRange = EditPositionRange.Empty;
			}
		}

		/// <summary>Updates the hanging X position from the current end edit position of the selection.</summary>
		internal void UpdateHangingXPosition()
		{
			EditPosition editPosition = this.EndEditPosition;
			DisplayLineLayout layout = this.view.DisplayLines.GetLayout(editPosition.Line);
			// The hanging X position is a pixel left edge, so up and down movement keeps the same
			// visual column across lines whose characters differ in width.
			this.hangingXPosition = layout[editPosition.Character].Left;
		}

		// Public Methods

		/// <summary>Expands the code block selection to the given text range.</summary>
		/// <param name="textRange">A <see cref="TextRange" />.</param>
		public void CodeBlockExpand(TextRange textRange)
		{
			// Create history if necessary
			if (this.codeBlockSelectionHistory == null)
				this.codeBlockSelectionHistory = new Stack();

			// Remember the current selection
			this.codeBlockSelectionHistory.Push(this.TextRange);

			// Set the new selection
			this.BasicSelectRange(textRange, SelectionModes.ContinuousStream, false);
			this.UpdateHangingXPosition();
		}
		
		/// <summary>Collapses the selection.</summary>
		public void Collapse()
		{
			this.view.RaiseEditCommand(new CollapseSelectionCommand());
		}

		/// <summary>Determines whether the specified offset is contained within the <see cref="TextRange" /> of the selection.</summary>
		/// <param name="offset">An offset.</param>
		/// <returns>true if the specified offset is contained within the TextRange of the selection; otherwise, false.</returns>
		public bool Contains(int offset)
		{
			return this.textRange.Contains(offset);
		}
		
		/// <summary>Determines whether the specified document position is contained within the <see cref="DocumentPositionRange" /> of the selection.</summary>
		/// <param name="position">A <see cref="DocumentPosition" />.</param>
		/// <returns>true if the specified document position is contained within the DocumentPositionRange of the selection; otherwise, false.</returns>
		public bool Contains(DocumentPosition position)
		{
			return this.DocumentPositionRange.Contains(position);
		}
		
		/// <summary>Determines whether the specified edit position is contained within the <see cref="EditPositionRange" /> of the selection.</summary>
		/// <param name="position">An <see cref="EditPosition" />.</param>
		/// <returns>true if the specified edit position is contained within the EditPositionRange of the selection; otherwise, false.</returns>
		public bool Contains(EditPosition position)
		{
			return this.EditPositionRange.Contains(position);
		}
		
		/// <summary>Gets the document position range for the selection.</summary>
		/// <value>A <see cref="DocumentPositionRange" /> that contains the document position range for the selection.</value>
		public DocumentPositionRange DocumentPositionRange
		{
			get
			{
				return new DocumentPositionRange(this.StartDocumentPosition, this.EndDocumentPosition);
			}
		}
		
		/// <summary>Gets or sets the edit position range for the selection.</summary>
		/// <value>An <see cref="EditPositionRange" /> that contains the edit position range for the selection.</value>
		public EditPositionRange EditPositionRange
		{
			get
			{
				return new EditPositionRange(this.StartEditPosition, this.EndEditPosition);
			}
			set
			{
				this.SelectRange(value);
			}
		}
		
		/// <summary>Gets the last document position in the selection, taking modes into consideration.</summary>
		/// <value>A <see cref="DocumentPosition" /> that contains the end document position for the selection.</value>
		public DocumentPosition EndDocumentPosition
		{
			get
			{
				return this.view.SyntaxEditor.Document.OffsetToPosition(this.textRange.EndOffset);
			}
		}
		
		/// <summary>Gets the last edit position in the selection, taking modes into consideration.</summary>
		/// <value>An <see cref="EditPosition" /> that contains the end edit position for the selection.</value>
		public EditPosition EndEditPosition
		{
			get
			{
				return this.GetEditPosition(this.textRange.EndOffset, this.endOffsetVirtualLineDisplacement, this.endOffsetVirtualCharDisplacement);
			}
			set
			{
				this.SelectRange(this.StartEditPosition, value);
			}
		}

		/// <summary>Gets the zero-based offset where the selection ends.</summary>
		/// <value>The zero-based offset where the selection ends.</value>
		public int EndOffset
		{
			get
			{
				return this.textRange.EndOffset;
			}
			set
			{
				this.SelectRange(new TextRange(this.StartOffset, value));
			}
		}
		
		/// <summary>Gets whether events are suspended within the selection.</summary>
		/// <value>true if events are supended within the selection; otherwise, false.</value>
		public bool EventsSuspended
		{
			get
			{
				return (this.eventSuspensionCount > 0);
			}
		}
		
		/// <summary>Gets the first document position in the selection.</summary>
		/// <value>A <see cref="DocumentPosition" /> that contains the first document position for the selection.</value>
		public DocumentPosition FirstDocumentPosition
		{
			get
			{
				if (this.IsNormalized)
					return this.StartDocumentPosition;
				return this.EndDocumentPosition;
			}
		}
		
		/// <summary>Gets the first edit position in the selection.</summary>
		/// <value>An <see cref="EditPosition" /> that contains the first edit position for the selection.</value>
		public EditPosition FirstEditPosition
		{
			get
			{
				if (this.IsNormalized)
					return this.StartEditPosition;
				return this.EndEditPosition;
			}
		}
		
		/// <summary>Gets the first zero-based offset in the selection.</summary>
		/// <value>The first zero-based offset in the selection.</value>
		public int FirstOffset
		{
			get
			{
				return this.textRange.FirstOffset;
			}
		}

		/// <summary>Gets whether the selection has a normalized <see cref="TextRange" />.</summary>
		/// <value>true if the selection has a normalized TextRange; otherwise, false.</value>
		public bool IsNormalized
		{
			get
			{
				// A zero-length text range may still have virtual displacements at both ends, so
				// direction is decided by virtual line displacement first and then by virtual
				// character displacement; equal displacements count as normalized.
				if (this.textRange.IsZeroLength) 
				{
					if (this.startOffsetVirtualLineDisplacement < this.endOffsetVirtualLineDisplacement) 
						return true;
					if (this.startOffsetVirtualLineDisplacement > this.endOffsetVirtualLineDisplacement) 
						return false;
					if (this.startOffsetVirtualCharDisplacement <= this.endOffsetVirtualCharDisplacement) 
						return true;
					return false;
				}
				return this.textRange.IsNormalized;
			}
		}
		
		/// <summary>Gets whether the selection covers a read-only region in the document.</summary>
		/// <value>true if the selection covers a read-only region in the document; otherwise, false.</value>
		public bool IsReadOnly
		{
			get
			{
				// If the document is read-only the selection doesn't need to be checked
				if (this.view.SyntaxEditor.Document.ReadOnly) 
					return true;
				
				// Handle collapsed selection
				if (this.IsZeroLength) 
					return this.view.SyntaxEditor.Document.IsTextRangeReadOnly(new TextRange(this.EndOffset, this.EndOffset + 1));
				
				// Handle block selection
				if (this.mode == SelectionModes.Block) 
					return (this.GetBlockSelectionRanges(null, true, false, 1) == null);
				
				// Check the range for read-only
				return this.view.SyntaxEditor.Document.IsTextRangeReadOnly(this.textRange);
			}
		}

		/// <summary>Gets whether the selection is zero length.</summary>
		/// <value>true if the selection is zero length; otherwise, false.</value>
		public bool IsZeroLength
		{
			get
			{
				// A caret counts as zero length only when both ends also share the same virtual
				// displacements.
				return (this.textRange.IsZeroLength && (this.startOffsetVirtualLineDisplacement == this.endOffsetVirtualLineDisplacement) && (this.startOffsetVirtualCharDisplacement == this.endOffsetVirtualCharDisplacement));
			}
		}
		
		/// <summary>Gets the last document position in the selection.</summary>
		/// <value>A <see cref="DocumentPosition" /> that contains the last document position for the selection.</value>
		public DocumentPosition LastDocumentPosition
		{
			get
			{
				if (this.IsNormalized)
					return this.EndDocumentPosition;
				return this.StartDocumentPosition;
			}
		}
		
		/// <summary>Gets the last edit position in the selection.</summary>
		/// <value>An <see cref="EditPosition" /> that contains the last edit position for the selection.</value>
		public EditPosition LastEditPosition
		{
			get
			{
				if (this.IsNormalized)
					return this.EndEditPosition;
				return this.StartEditPosition;
			}
		}

		/// <summary>Gets the last zero-based offset in the selection.</summary>
		/// <value>The last zero-based offset in the selection.</value>
		public int LastOffset
		{
			get
			{
				return this.textRange.LastOffset;
			}
		}

		/// <summary>Gets the length of the selection.</summary>
		/// <value>The length of the selection.</value>
		public int Length
		{
			get
			{
				return this.textRange.AbsoluteLength;
			}
		}
		
		/// <summary>Gets the mode for how to treat text selections.</summary>
		/// <value>A <see cref="SelectionModes" /> that indicates how text is selected in the view.</value>
		public SelectionModes Mode
		{
			get
			{
				return this.mode;
			}
		}
		
		/// <summary>Moves the caret down.</summary>
		public void MoveDown()
		{
			this.view.RaiseEditCommand(new MoveDownCommand());
		}

		/// <summary>Moves the caret left.</summary>
		public void MoveLeft()
		{
			this.view.RaiseEditCommand(new MoveLeftCommand());
		}
		
		/// <summary>Moves the caret down one page.</summary>
		public void MovePageDown()
		{
			this.view.RaiseEditCommand(new MovePageDownCommand());
		}

		/// <summary>Moves the caret up one page.</summary>
		public void MovePageUp()
		{
			this.view.RaiseEditCommand(new MovePageUpCommand());
		}

		/// <summary>Moves the caret down half a page.</summary>
		public void MoveHalfPageDown()
		{
			this.view.RaiseEditCommand(new MoveHalfPageDownCommand());
		}

		/// <summary>Moves the caret up half a page.</summary>
		public void MoveHalfPageUp()
		{
			this.view.RaiseEditCommand(new MoveHalfPageUpCommand());
		}

		/// <summary>Moves the caret right.</summary>
		public void MoveRight()
		{
			this.view.RaiseEditCommand(new MoveRightCommand());
		}
		
		/// <summary>Moves the caret to the end of the document.</summary>
		public void MoveToDocumentEnd()
		{
			this.view.RaiseEditCommand(new MoveToDocumentEndCommand());
		}

		/// <summary>Moves the caret to the start of the document.</summary>
		public void MoveToDocumentStart()
		{
			this.view.RaiseEditCommand(new MoveToDocumentStartCommand());
		}

		/// <summary>Moves the caret to the end of the line.</summary>
		public void MoveToLineEnd()
		{
			this.view.RaiseEditCommand(new MoveToLineEndCommand());
		}

		/// <summary>Moves the caret to the start of the line after its indentation.</summary>
		public void MoveToLineStartAfterIndentation()
		{
			this.view.RaiseEditCommand(new MoveToLineStartAfterIndentationCommand());
		}

		/// <summary>Moves the caret to the start of the line.</summary>
		public void MoveToLineStart()
		{
			this.view.RaiseEditCommand(new MoveToLineStartCommand());
		}
		
		/// <summary>Moves the caret to the matching bracket.</summary>
		public void MoveToMatchingBracket()
		{
			this.view.RaiseEditCommand(new MoveToMatchingBracketCommand());
		}
		
		/// <summary>Moves the caret to the start of the next line after its indentation.</summary>
		public void MoveToNextLineStartAfterIndentation()
		{
			this.view.RaiseEditCommand(new MoveToNextLineStartAfterIndentationCommand());
		}
		
		/// <summary>Moves the caret to the next word.</summary>
		public void MoveToNextWord()
		{
			this.view.RaiseEditCommand(new MoveToNextWordCommand());
		}
		
		/// <summary>Moves the caret to the start of the previous line after its indentation.</summary>
		public void MoveToPreviousLineStartAfterIndentation()
		{
			this.view.RaiseEditCommand(new MoveToPreviousLineStartAfterIndentationCommand());
		}
		
		/// <summary>Moves the caret to the previous word.</summary>
		public void MoveToPreviousWord()
		{
			this.view.RaiseEditCommand(new MoveToPreviousWordCommand());
		}

		/// <summary>Moves the caret to the bottom of the visible area.</summary>
		public void MoveToVisibleBottom()
		{
			this.view.RaiseEditCommand(new MoveToVisibleBottomCommand());
		}

		/// <summary>Moves the caret to the top of the visible area.</summary>
		public void MoveToVisibleTop()
		{
			this.view.RaiseEditCommand(new MoveToVisibleTopCommand());
		}
		
		/// <summary>Moves the caret to the middle of the visible area.</summary>
		public void MoveToVisibleMiddle()
		{
			this.view.RaiseEditCommand(new MoveToVisibleMiddleCommand());
		}

		/// <summary>Moves the caret up.</summary>
		public void MoveUp()
		{
			this.view.RaiseEditCommand(new MoveUpCommand());
		}
		
		
		/// <summary>Resumes events in the selection.</summary>
		public void ResumeEvents()
		{
			this.ResumeEvents(false);
		}
		
		/// <summary>Selects all text in the <see cref="EditorView" />.</summary>
		public void SelectAll()
		{
			this.view.RaiseEditCommand(new SelectAllCommand());
		}
		
		/// <summary>Extends the block selection down.</summary>
		public void SelectBlockDown()
		{
			this.view.RaiseEditCommand(new SelectBlockDownCommand());
		}

		/// <summary>Extends the block selection left.</summary>
		public void SelectBlockLeft()
		{
			this.view.RaiseEditCommand(new SelectBlockLeftCommand());
		}

		/// <summary>Extends the block selection right.</summary>
		public void SelectBlockRight()
		{
			this.view.RaiseEditCommand(new SelectBlockRightCommand());
		}

		/// <summary>Extends the selection to the next word.</summary>
		public void SelectBlockToNextWord()
		{
			this.view.RaiseEditCommand(new SelectToNextWordCommand());
		}

		/// <summary>Extends the selection to the previous word.</summary>
		public void SelectBlockToPreviousWord()
		{
			this.view.RaiseEditCommand(new SelectToPreviousWordCommand());
		}

		/// <summary>Extends the block selection up.</summary>
		public void SelectBlockUp()
		{
			this.view.RaiseEditCommand(new SelectBlockUpCommand());
		}
		
		/// <summary>Extends the selection down.</summary>
		public void SelectDown()
		{
			this.view.RaiseEditCommand(new SelectDownCommand());
		}
		
		/// <summary>Extends the selection left.</summary>
		public void SelectLeft()
		{
			this.view.RaiseEditCommand(new SelectLeftCommand());
		}

		/// <summary>Extends the selection down one page.</summary>
		public void SelectPageDown()
		{
			this.view.RaiseEditCommand(new SelectPageDownCommand());
		}

		/// <summary>Extends the selection up one page.</summary>
		public void SelectPageUp()
		{
			this.view.RaiseEditCommand(new SelectPageUpCommand());
		}

		/// <summary>Selects the specified range of text.</summary>
		/// <param name="offset">The zero-based offset where the selection starts.</param>
		/// <param name="length">The length of the selection.</param>
		public void SelectRange(int offset, int length)
		{
			this.SelectRange(new TextRange(offset, offset + length), this.mode);
		}
		
		/// <summary>Selects the specified range of text.</summary>
		/// <param name="offset">The zero-based offset where the selection starts.</param>
		/// <param name="length">The length of the selection.</param>
		/// <param name="mode">A <see cref="SelectionModes" /> indicating how to select text.</param>
		public void SelectRange(int offset, int length, SelectionModes mode)
		{
			this.SelectRange(new TextRange(offset, offset + length), mode);
		}
		
		/// <summary>Selects the specified text range.</summary>
		/// <param name="textRange">A <see cref="TextRange" />.</param>
		public void SelectRange(TextRange textRange)
		{
			this.SelectRange(textRange, this.mode);
		}
		
		/// <summary>Selects the specified text range.</summary>
		/// <param name="textRange">A <see cref="TextRange" />.</param>
		/// <param name="mode">A <see cref="SelectionModes" /> indicating how to select text.</param>
		public void SelectRange(TextRange textRange, SelectionModes mode)
		{
			this.BasicSelectRange(textRange, mode);
			this.UpdateHangingXPosition();
		}
		
		/// <summary>Selects the specified edit position range.</summary>
		/// <param name="startEditPosition">An <see cref="EditPosition" />.</param>
		/// <param name="endEditPosition">An <see cref="EditPosition" />.</param>
		public void SelectRange(EditPosition startEditPosition, EditPosition endEditPosition)
		{
			this.SelectRange(new EditPositionRange(startEditPosition, endEditPosition), this.mode);
		}
		
		/// <summary>Selects the specified edit position range.</summary>
		/// <param name="editPositionRange">An <see cref="EditPositionRange" />.</param>
		public void SelectRange(EditPositionRange editPositionRange)
		{
			this.SelectRange(editPositionRange, this.mode);
		}
		
		/// <summary>Selects the specified edit position range.</summary>
		/// <param name="startEditPosition">An <see cref="EditPosition" />.</param>
		/// <param name="endEditPosition">An <see cref="EditPosition" />.</param>
		/// <param name="mode">A <see cref="SelectionModes" /> indicating how to select text.</param>
		public void SelectRange(EditPosition startEditPosition, EditPosition endEditPosition, SelectionModes mode)
		{
			this.SelectRange(new EditPositionRange(startEditPosition, endEditPosition), mode);
		}
		
		/// <summary>Selects the specified edit position range.</summary>
		/// <param name="editPositionRange">An <see cref="EditPositionRange" />.</param>
		/// <param name="mode">A <see cref="SelectionModes" /> indicating how to select text.</param>
		/// <param name="preserveHangingXPosition">Whether the hanging X position should be preserved.</param>
		public void SelectRange(EditPositionRange editPositionRange, SelectionModes mode, bool preserveHangingXPosition = false)
		{
			this.BasicSelectRange(editPositionRange, mode);
			// The hanging X position can be kept when only the line changes, so vertical movement
			// returns to the original column.
			if (!preserveHangingXPosition)
				this.UpdateHangingXPosition();
		}
		
		/// <summary>Extends the selection right.</summary>
		public void SelectRight()
		{
			this.view.RaiseEditCommand(new SelectRightCommand());
		}
		
		/// <summary>Extends the selection to the end of the document.</summary>
		public void SelectToDocumentEnd()
		{
			this.view.RaiseEditCommand(new SelectToDocumentEndCommand());
		}

		/// <summary>Extends the selection to the start of the document.</summary>
		public void SelectToDocumentStart()
		{
			this.view.RaiseEditCommand(new SelectToDocumentStartCommand());
		}

		/// <summary>Extends the selection to the end of the line.</summary>
		public void SelectToLineEnd()
		{
			this.view.RaiseEditCommand(new SelectToLineEndCommand());
		}

		/// <summary>Extends the selection to the start of the line after its indentation.</summary>
		public void SelectToLineStartAfterIndentation()
		{
			this.view.RaiseEditCommand(new SelectToLineStartAfterIndentationCommand());
		}

		/// <summary>Extends the selection to the start of the line.</summary>
		public void SelectToLineStart()
		{
			this.view.RaiseEditCommand(new SelectToLineStartCommand());
		}
		
		/// <summary>Extends the selection to the matching bracket.</summary>
		public void SelectToMatchingBracket()
		{
			this.view.RaiseEditCommand(new SelectToMatchingBracketCommand());
		}
		
		/// <summary>Extends the selection to the next word.</summary>
		public void SelectToNextWord()
		{
			this.view.RaiseEditCommand(new SelectToNextWordCommand());
		}
		
		/// <summary>Extends the selection to the previous word.</summary>
		public void SelectToPreviousWord()
		{
			this.view.RaiseEditCommand(new SelectToPreviousWordCommand());
		}
		
		/// <summary>Extends the selection to the bottom of the visible area.</summary>
		public void SelectToVisibleBottom()
		{
			this.view.RaiseEditCommand(new SelectToVisibleBottomCommand());
		}

		/// <summary>Extends the selection to the top of the visible area.</summary>
		public void SelectToVisibleTop()
		{
			this.view.RaiseEditCommand(new SelectToVisibleTopCommand());
		}

		/// <summary>Extends the selection up.</summary>
		public void SelectUp()
		{
			this.view.RaiseEditCommand(new SelectUpCommand());
		}
		
		/// <summary>Selects the word at the current position of the caret in the <see cref="EditorView" />.</summary>
		public void SelectWord()
		{
			this.view.RaiseEditCommand(new SelectWordCommand());
		}
		
		/// <summary>Gets the first document position in the selection, taking modes into consideration.</summary>
		/// <value>A <see cref="DocumentPosition" /> that contains the start document position for the selection.</value>
		public DocumentPosition StartDocumentPosition
		{
			get
			{
				return this.view.SyntaxEditor.Document.OffsetToPosition(this.textRange.StartOffset);
			}
		}
		
		/// <summary>Gets the first edit position in the selection, taking modes into consideration.</summary>
		/// <value>An <see cref="EditPosition" /> that contains the start edit position for the selection.</value>
		public EditPosition StartEditPosition
		{
			get
			{
				return this.GetEditPosition(this.textRange.StartOffset, this.startOffsetVirtualLineDisplacement, this.startOffsetVirtualCharDisplacement);
			}
			set
			{
				// Setting the start collapses the selection and always switches to stream mode.
				this.SelectRange(value, value, SelectionModes.ContinuousStream);
			}
		}

		/// <summary>Gets the zero-based offset where the selection begins.</summary>
		/// <value>The zero-based offset where the selection begins.</value>
		public int StartOffset
		{
			get
			{
				return this.textRange.StartOffset;
			}
			set
			{
				// Setting the start offset collapses the selection at that offset in the current
				// mode.
				this.SelectRange(new TextRange(value, value));
			}
		}
		
		/// <summary>Suspends events in the selection.</summary>
		public void SuspendEvents()
		{
			// The count is a byte and stops at 255; suspensions beyond that are not counted, so
			// fewer resumes than suspends are then needed to end the suspension.
			this.eventSuspensionCount = (byte)Math.Min(this.eventSuspensionCount + 1, 0xFF);
		}
		
		/// <summary>Gets or sets the text range of the selection.</summary>
		/// <value>A <see cref="TextRange" /> that contains the text range of the selection.</value>
		public TextRange TextRange
		{
			get
			{
				// A clone is returned so that callers cannot change the selection without going
				// through SelectRange.
				return this.textRange.Clone();
			}
			set
			{
				this.SelectRange(value);
			}
		}
		
		/// <summary>Gets the <see cref="EditorView" /> associated with the <see cref="Selection" />.</summary>
		/// <value>The <see cref="EditorView" /> associated with the <see cref="Selection" />.</value>
		public EditorView View
		{
			get
			{
				return this.view;
			}
		}
	}
}
