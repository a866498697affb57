/*
 * Splits document text into display lines and answers index, offset, layout and outlining queries
 * about them. When there is no word wrap, no content dividers and no outlining (or, for printing,
 * outlining nodes are expanded), display lines are the document lines and every query is forwarded
 * to the document. In the other mode, ValidateRange scans characters and builds parallel lists of
 * display line start offsets, owning document line indices, outlining state bytes and data IDs,
 * while collapsed nodes and content divider flags go into ID-keyed hashtables. An edit arrives
 * first through NotifyDocumentTextChanging, which records the deleted range, and then through
 * NotifyDocumentTextChanged, which adjusts the lists, removes the affected display lines, rebuilds
 * them and refreshes outlining states. GetLayout builds per-character layouts on demand and caches
 * them by display line index; every invalidation clears that cache.
 */
using QuaneniaSoftware.Drawing;
using System;
using System.Collections;
using System.Diagnostics;
using Range = QuaneniaSoftware.Drawing.Range;

namespace QuaneniaSoftware.SyntaxEditor
{
	public class DisplayLineCollection
	{
		/// <summary>
		/// Sentinel ID for a display line that has no entry in any displayLineData table;
		/// ValidateRange inserts every new line with it, and SetObjectLineData skips it when it
		/// hands out IDs.
		/// </summary>
		const int InvalidDisplayLineDataID = -32768;
		/// <summary>
		/// Once the cache holds more than this many layouts it is cleared completely before the
		/// next layout is added, so it never holds more than 101 entries.
		/// </summary>
		const int MaxCachedLayouts = 100;

		/// <summary>
		/// Starts at int.MaxValue, so until SetAvailableWidth is called, ValidateRange wraps only
		/// at document line breaks and when a line passes short.MaxValue columns.
		/// </summary>
		private int availableWidth = int.MaxValue;
		/// <summary>
		/// Holds three hashtables keyed by display line data ID: index 0 stores CollapsedNodeData
		/// arrays, and indices 1 and 2 store true for lines with a content divider before or after
		/// a token.
		/// </summary>
		private ArrayList displayLineData;
		/// <summary>
		/// displayLineDataIDs, displayLineOffsets, documentLineIndices and displayLineStates have
		/// one entry per display line at the same index, so any insert or removal must touch all
		/// four; ValidateRange and RemoveRange both do so.
		/// </summary>
		private IntegerList displayLineDataIDs;
		private IntegerList displayLineOffsets;
		private ByteList displayLineStates;
		/// <summary>
		/// Keyed by display line index, so any change that can move line indices must clear it.
		/// </summary>
		private Hashtable cachedLayouts = new Hashtable();
		/// <summary>
		/// Display lines whose outlining states were not recomputed after an automatic-outlining
		/// edit; UpdateOutliningStates merges this range into its own and then resets it to
		/// Range.Empty.
		/// </summary>
		private Range cachedOutliningDisplayLineRange = Range.Empty;
		private IntegerList documentLineIndices;
		private bool isForPrinting;
		/// <summary>
		/// While true, GetLayout skips cached layouts and builds a new layout for the requested
		/// line.
		/// </summary>
		private bool isInvalidating = false;
		/// <summary>
		/// The deleted range of the edit in progress, set by NotifyDocumentTextChanging and reset
		/// to TextRange.Deleted by NotifyDocumentTextChanged.
		/// </summary>
		private TextRange pendingInvalidTextRange;
		private int nextDisplayLineDataID;
		private SyntaxEditor syntaxEditor;
		/// <summary>
		/// Starts true, so the constructor switches modes only when ShouldUseDocumentLines says
		/// otherwise; the list fields stay null in this mode.
		/// </summary>
		private bool useDocumentLines = true;

		internal int version;

		/// <summary>
		/// Either branch runs Invalidate exactly once, because UpdateUseDocumentLines calls it
		/// after flipping the mode.
		/// </summary>
		internal DisplayLineCollection(SyntaxEditor syntaxEditor, bool isForPrinting)
		{
			this.syntaxEditor = syntaxEditor;
			this.isForPrinting = isForPrinting;

			if (this.ShouldUseDocumentLines != this.useDocumentLines)
				this.UpdateUseDocumentLines();
			else
				this.Invalidate();
		}

		/// <summary>
		/// Returns false in document-line mode, for virtual lines, when the line has no data ID, or
		/// when the table at dataIndex has no entry; ValidateRange stores content divider flags
		/// under data indices 1 and 2.
		/// </summary>
		internal bool GetBooleanLineData(int index, int dataIndex)
		{
			if ((this.useDocumentLines) || (this.IsVirtualLine(index)))
				return false;

			if (this.displayLineDataIDs != null)
			{
				int id = this.displayLineDataIDs[index];
				if (id != InvalidDisplayLineDataID)
				{
					object value = ((Hashtable)this.displayLineData[dataIndex])[id];
					if (value != null)
						return (bool)value;
				}
			}
			return false;
		}


		/// <summary>
		/// Returns the document line index at the specified display line index.
		/// </summary>
		/// <param name="index">The display line index.</param>
		/// <returns>A document line index.</returns>
		internal int GetDocumentLineIndex(int index)
		{
			// Virtual lines past the last display line have no document line and map to -1.
			if (this.IsVirtualLine(index))
				return -1;

			if (this.useDocumentLines)
				return index;

			return this.documentLineIndices[index];
		}

		/// <summary>
		/// Builds one layout entry per character of a real display line, or a single entry for a
		/// whole collapsed node, and caches the result; virtual lines get an empty layout at the
		/// document end and are never cached.
		/// </summary>
		internal DisplayLineLayout GetLayout(int displayLineIndex)
		{
			DisplayLineLayout layout;
			
			// Check for cached layout
			if (!isInvalidating)
			{
				layout = this.cachedLayouts[displayLineIndex] as DisplayLineLayout;
				if (layout != null)
					return layout;
			}

			SyntaxEditorRenderingCache renderingCache = this.syntaxEditor.RenderingCache;
			// The document tab size is clamped to 255 so that it fits the byte the layout stores.
			byte tabWidth = (byte)Math.Min(byte.MaxValue, this.syntaxEditor.Document.TabSize);

			if (!this.IsVirtualLine(displayLineIndex))
			{
				DisplayLine displayLine = this[displayLineIndex];

				// ValidateRange appends collapsed nodes in the order it meets them along the line,
				// so one index walks them in step with the offset loop; -1 means no collapsed node
				// is left.
				CollapsedNodeData[] collapsedNodesData = (CollapsedNodeData[])this.GetObjectLineData(displayLineIndex, 0);
				int currCollapsedNodeDataIndex = (collapsedNodesData != null ? 0 : -1);
				// A hard line break uses the width of the terminator at EndOffset, while a
				// soft-wrapped line uses the soft line end width from the font info of its last
				// character.
				byte hardLineEndCharWidth = displayLine.HasHardLineBreak ? renderingCache.GetCharWidth(displayLine.EndOffset) : renderingCache.GetFontInfoAtOffset(this.GetDocumentLineIndex(displayLineIndex), displayLine.EndOffset - 1).softLineEndCharWidth;

				int layoutDataOffset = 0;

				int offset = displayLine.StartOffset;
				int endOffset = displayLine.EndOffset;

				// The last argument is true when this display line reaches the end of the
				// document.
				layout = new DisplayLineLayout(offset, tabWidth, hardLineEndCharWidth, renderingCache.GetVirtualSpaceWidth(this.GetDocumentLineIndex(displayLineIndex), endOffset), endOffset >= this.syntaxEditor.Document.Length);

				for (; offset < endOffset; offset++)
				{
					// A collapsed node becomes one '\0' entry that carries the node's collapsed
					// text width, clamped to short.MaxValue, and its character length.
					if ((currCollapsedNodeDataIndex != -1) && (offset == collapsedNodesData[currCollapsedNodeDataIndex].Node.StartOffset))
					{
						int length = collapsedNodesData[currCollapsedNodeDataIndex].Node.Length;
						
						// Strip out any ending new line because a node would never merge regions across lines
						if ((this.syntaxEditor.Document[offset + length - 1] == '\n') && (collapsedNodesData[currCollapsedNodeDataIndex].Node.ParseData != null) && (!collapsedNodesData[currCollapsedNodeDataIndex].Node.ParseData.IsLanguageTransition))
							length--;

						layoutDataOffset += layout.AddCharLayoutData('\0', new CharacterLayout(offset, layoutDataOffset, (short)Math.Min((int)short.MaxValue, collapsedNodesData[currCollapsedNodeDataIndex].CollapsedTextWidth), length));

						// Subtracts one because the for loop adds one: a node at offset 10 with
						// length 5 sets offset to 14, then 15, the first character after the node.
						offset += length - 1;

						if (++currCollapsedNodeDataIndex >= collapsedNodesData.Length)
							currCollapsedNodeDataIndex = -1;
					}
					else
						layoutDataOffset += layout.AddCharLayoutData(this.syntaxEditor.Document[offset], new CharacterLayout(offset, layoutDataOffset, renderingCache.GetCharWidth(offset)));
				}

				// Flush cache if it gets too large
				if (this.cachedLayouts.Count > MaxCachedLayouts)
					this.cachedLayouts.Clear();
				// Only real lines reach this point; the virtual-line branch builds a new layout on
				// every call.
				this.cachedLayouts[displayLineIndex] = layout;

				return layout;
			}
			else
			{
				// A virtual line starts at the document length and uses the font info and virtual
				// space width of the last document line.
				return new DisplayLineLayout(this.syntaxEditor.Document.Length, tabWidth, renderingCache.GetFontInfoAtOffset(this.syntaxEditor.Document.Lines.Count - 1, this.syntaxEditor.Document.Length).hardLineEndCharWidth, renderingCache.GetVirtualSpaceWidth(this.syntaxEditor.Document.Lines.Count - 1, this.syntaxEditor.Document.Length), true);
			}
		}

		/// <summary>
		/// Returns the display line length at the specified index.
		/// This does not include a line terminator character length.
		/// </summary>
		/// <param name="index">The display line index.</param>
		/// <returns>A line length.</returns>
		internal int GetLineLength(int index)
		{
			if (this.useDocumentLines)
				return this.syntaxEditor.Document.Lines.GetLineLength(index);
			
			if (index < this.displayLineOffsets.Count - 1)
				return this.displayLineOffsets[index + 1] - this.displayLineOffsets[index] - ((this.syntaxEditor.Document[this.displayLineOffsets[index + 1] - 1] == '\n') ? 1 : 0);
			else if (index == this.displayLineOffsets.Count - 1)
				return this.syntaxEditor.Document.Length - this.displayLineOffsets[index];
			return 0;
		}

		/// <summary>
		/// Reads the entry for the line's data ID in the table at dataIndex; index 0 holds the
		/// CollapsedNodeData array that ValidateRange builds for each line.
		/// </summary>
		internal object GetObjectLineData(int index, int dataIndex)
		{
			if ((this.useDocumentLines) || (this.IsVirtualLine(index)))
				return null;

			int id = this.displayLineDataIDs[index];
			if (id != InvalidDisplayLineDataID)
				return ((Hashtable)this.displayLineData[dataIndex])[id];
			return null;
		}

		/// <summary>
		/// Returns the outlining node at a display line index and offset.
		/// </summary>
		/// <param name="index">The display line index.</param>
		/// <param name="offset">A document offset.</param>
		/// <returns>An <see cref="OutliningNode"/> or <see langword="null"/> if the display line offset is not a collpased node.</returns>
		internal OutliningNode GetOutliningNode(int index, int offset)
		{
			// Returns the first collapsed node stored for the line whose range contains the
			// offset; lines without collapsed nodes return null.
			if ((this.useDocumentLines) || (this.IsVirtualLine(index)))
				return null;

			CollapsedNodeData[] collapsedNodesData = (CollapsedNodeData[])this.GetObjectLineData(index, 0);
			if (collapsedNodesData == null)
				return null;
			
			foreach (CollapsedNodeData nodeData in collapsedNodesData)
			{
				if (nodeData.Node.Contains(offset))
					return nodeData.Node;
			}
			return null;
		}

		internal DisplayLineOutliningState GetOutliningState(int index)
		{
			if ((this.useDocumentLines) || (this.IsVirtualLine(index)))
				return DisplayLineOutliningState.None;
			
			// ValidateRange inserts 0 for every new line, and the stored byte stays 0 until
			// UpdateOutliningStates overwrites it.
			return (DisplayLineOutliningState)this.displayLineStates[index];
		}

		/// <summary>
		/// Rebuilds all display line data from scratch: in document-line mode it only drops the
		/// lists, and otherwise it wraps every document line and then recomputes outlining states
		/// when outlining is on.
		/// </summary>
		internal void Invalidate()
		{
			// Reset cached layouts
			this.cachedLayouts.Clear();
			// Any deferred outlining range refers to line indices that are about to be rebuilt, so
			// it is dropped.
			this.cachedOutliningDisplayLineRange = Range.Empty;

			try
			{
				// The finally block clears the flag even if the rebuild throws, so GetLayout stops
				// bypassing the cache.
				this.isInvalidating = true;

				// Handle no word wrap
				if (this.useDocumentLines)
				{
					this.displayLineOffsets = null;
					this.displayLineData = null;
					this.displayLineDataIDs = null;
					this.documentLineIndices = null;
					this.displayLineStates = null;
					this.nextDisplayLineDataID = InvalidDisplayLineDataID;
				}
				else
				{
					// Initial capacities are half the document line count; the lists still grow as
					// ValidateRange inserts lines.
					this.displayLineOffsets = new IntegerList(this.syntaxEditor.Document.Lines.Count / 2);
					this.displayLineData = new ArrayList(3);
					this.displayLineDataIDs = new IntegerList(this.syntaxEditor.Document.Lines.Count / 2);
					this.documentLineIndices = new IntegerList(this.syntaxEditor.Document.Lines.Count / 2);
					this.displayLineStates = new ByteList(this.syntaxEditor.Document.Lines.Count / 2);
					this.nextDisplayLineDataID = InvalidDisplayLineDataID;

					// Creates the three data tables at indices 0, 1 and 2, which GetObjectLineData
					// and SetObjectLineData address by number.
					this.displayLineData.Insert(0, new Hashtable());
					this.displayLineData.Insert(1, new Hashtable());
					this.displayLineData.Insert(2, new Hashtable());

					this.ValidateRange(0, 0, this.syntaxEditor.Document.Lines.Count - 1);

					if (this.syntaxEditor.Document.Outlining.Mode != OutliningMode.None)
						this.UpdateOutliningStates(0, this.Count - 1);
				}
			}
			finally
			{
				this.isInvalidating = false;
			}
		}

		/// <summary>
		/// Rewraps every document line touched by the range, which is needed when something other
		/// than text, such as a font change, alters character widths; it does nothing in
		/// document-line mode.
		/// </summary>
		internal void InvalidateTextRange(TextRange textRange)
		{
			// Reset cached layouts
			this.cachedLayouts.Clear();

			if (this.useDocumentLines)
				return;

			try
			{
				this.isInvalidating = true;

				lock (this.syntaxEditor.SyncRoot)
				{
					// The end line is looked up only when the start line does not already contain
					// the end offset.
					int documentLineIndex = this.syntaxEditor.Document.Lines.IndexOf(textRange.StartOffset);
					int documentEndLineIndex = documentLineIndex;
					if (!this.syntaxEditor.Document.Lines[documentEndLineIndex].Contains(textRange.EndOffset))
						documentEndLineIndex = this.syntaxEditor.Document.Lines.IndexOf(textRange.EndOffset);

					// Get the display line index where the invalid display lines start

					int startDisplayLineIndex = this.IndexOf(this.syntaxEditor.Document.Lines[documentLineIndex].StartOffset);
					int endDisplayLineIndex = this.IndexOf(textRange.EndOffset);

					// ValidateRange is restarted from the document line that owns the first
					// removed display line, so the rebuilt lines begin exactly where the removed
					// ones did.
					documentLineIndex = GetDocumentLineIndex(startDisplayLineIndex);

					// Removes every display line from the start index whose document line is at or
					// before the last affected one, then reinserts them; ValidateRange returns the
					// index after its last insertion, so minus 1 gives the last rebuilt line.
					this.RemoveRange(startDisplayLineIndex, documentEndLineIndex);

					endDisplayLineIndex = this.ValidateRange(startDisplayLineIndex, documentLineIndex, documentEndLineIndex) - 1;
					if (this.syntaxEditor.Document.Outlining.Mode != OutliningMode.None)
						this.UpdateOutliningStates(startDisplayLineIndex, endDisplayLineIndex);
				}
			}
			finally
			{
				this.isInvalidating = false;
			}
		}


		/// <summary>
		/// Brings display lines in line with an edit and widens e.DirtyTextRange to cover display
		/// text that moved; a full text replacement rebuilds everything, and any other edit
		/// rebuilds only the affected document lines.
		/// </summary>
		internal void NotifyDocumentTextChanged(DocumentModificationEventArgs e)
		{
			// Reset cached layouts
			this.cachedLayouts.Clear();

			// The edit is complete, so NotifySpanIndicatorAddedRemoved no longer suppresses
			// invalidations inside the old deleted range.
			this.pendingInvalidTextRange = TextRange.Deleted;

			if (this.useDocumentLines)
				return;

			// Reset cached data
			this.cachedOutliningDisplayLineRange = Range.Empty;

			int startDisplayLineIndex, endDisplayLineIndex;

			// Kept so that a change in the display line count can later widen the dirty range to
			// the document end.
			int oldCount = this.Count;
			if (e.Modification.HasFlag(DocumentModificationFlags.TextReplacement))
			{
				this.Invalidate();
				startDisplayLineIndex = 0;
				endDisplayLineIndex = this.Count - 1;
			}
			else
			{
				try
				{
					this.isInvalidating = true;

					// Get the offset that a change starts at and the new end offset of the changed area
					int originalStartOffset = e.Modification.StartOffset;
					// The larger of the deletion end and the insertion end covers the affected
					// text whether the edit grew or shrank it.
					int newEndOffset = Math.Max(e.Modification.DeletionEndOffset, e.Modification.InsertionEndOffset);

					// If a change occurs in a collapsed area, including at the very beginning, we need to invalid the node's text range as well as an outlining state change for the line can occur
					if (this.syntaxEditor.Document.Outlining.Mode == OutliningMode.Automatic)
					{
						// In automatic mode, an edit in or at the start of a collapsed area can
						// change that node's display, so the outlining parse range is merged into
						// the area to rewrap.
						if (!e.Modification.OutliningParseTextRange.IsDeleted)
						{
							originalStartOffset = Math.Min(originalStartOffset, e.Modification.OutliningParseTextRange.StartOffset);
							newEndOffset = Math.Max(newEndOffset, e.Modification.OutliningParseTextRange.EndOffset);
						}
					}

					int documentLineIndex = this.syntaxEditor.Document.Lines.IndexOf(originalStartOffset);
					int documentEndLineIndex = documentLineIndex;
					if (!this.syntaxEditor.Document.Lines[documentEndLineIndex].Contains(newEndOffset))
						documentEndLineIndex = this.syntaxEditor.Document.Lines.IndexOf(newEndOffset);

					// Get the display lines that change
					startDisplayLineIndex = this.IndexOf(this.syntaxEditor.Document.Lines[documentLineIndex].StartOffset);
					endDisplayLineIndex = this.IndexOf(newEndOffset);

					documentLineIndex = GetDocumentLineIndex(startDisplayLineIndex);

					// Entries from startDisplayLineIndex on are adjusted by the edit's length and
					// line deltas before the removal, so the entries that remain after the rebuilt
					// range hold post-edit offsets and document line indices.
					this.displayLineOffsets.Increment(startDisplayLineIndex, e.Modification.LengthDelta);
					this.documentLineIndices.Increment(startDisplayLineIndex, e.Modification.LinesDelta);
					this.RemoveRange(startDisplayLineIndex, documentEndLineIndex);

					endDisplayLineIndex = this.ValidateRange(startDisplayLineIndex, documentLineIndex, documentEndLineIndex) - 1;

					// If word wrapped and the first changed line ends before the change, make sure the dirty range starts at that line
					WordWrapType wordWrapType = (this.isForPrinting ? this.syntaxEditor.PrintSettings.WordWrap : this.syntaxEditor.WordWrap);
					// With word or content-width wrapping, the first rebuilt display line can end
					// before the edit started, so the dirty range is pulled back to that line's
					// start.
					if (((wordWrapType == WordWrapType.Word) || (wordWrapType == WordWrapType.ContentWidth)) && (this[startDisplayLineIndex].EndOffset < e.Modification.StartOffset))
						e.DirtyTextRange = new TextRange(Math.Min(this[startDisplayLineIndex].StartOffset, e.DirtyTextRange.StartOffset), e.DirtyTextRange.EndOffset);

					// States are recomputed now for manual outlining, and for automatic outlining
					// unless regions are outlined at parse time; in that case the rebuilt line
					// range is saved for the next UpdateOutliningStates call.
					if ((this.syntaxEditor.Document.Outlining.Mode == OutliningMode.Manual) || ((this.syntaxEditor.Document.Outlining.Mode == OutliningMode.Automatic) && (this.syntaxEditor.Document.Language.AutomaticOutliningBehavior != AutomaticOutliningBehavior.RegionsOutlinedAtParseTime)))
					{
						// Always update because we don't have visibility to where the lines moved
						this.UpdateOutliningStates(startDisplayLineIndex, endDisplayLineIndex);
						e.DirtyTextRange = TextRange.Union(e.DirtyTextRange, new TextRange(this[startDisplayLineIndex].StartOffset, this[endDisplayLineIndex].EndOffset));
					}
					else if (this.syntaxEditor.Document.Outlining.Mode == OutliningMode.Automatic)
						// We did optimized processing so cache the line changes for use in rendering since we haven't fully updated everything yet
						this.cachedOutliningDisplayLineRange = new Range(startDisplayLineIndex, endDisplayLineIndex);

				}
				finally
				{
					this.isInvalidating = false;
				}
			}

			// A different line count shifts every later line, so the dirty range is extended to
			// int.MaxValue.
			if (this.Count != oldCount)
				e.DirtyTextRange = new TextRange(e.DirtyTextRange.StartOffset, int.MaxValue);

			// Otherwise the dirty end is extended over the following display lines up to and
			// including the first one that ends with a hard line break, since soft-wrapped
			// continuation lines may have moved.
			if (e.DirtyTextRange.EndOffset != int.MaxValue)
			{
				for (int i = startDisplayLineIndex; i < oldCount; i++)
				{
					e.DirtyTextRange = new TextRange(e.DirtyTextRange.StartOffset, Math.Max(this[i].EndOffset, e.DirtyTextRange.EndOffset));
					if (this[i].HasHardLineBreak)
						break;
				}
			}
		}


		internal void NotifyDocumentTextChanging(DocumentModificationEventArgs e)
		{
			// Only the deleted range is recorded; NotifyDocumentTextChanged resets it after the
			// edit.
			if ((e != null) && (e.Modification != null))
				this.pendingInvalidTextRange = new TextRange(e.Modification.StartOffset, e.Modification.DeletionEndOffset);
		}

		/// <summary>
		/// Notifies the display line collection that span indicator was added or removed.
		/// </summary>
		/// <param name="indicator">The <see cref="SpanIndicator"/> that was added or removed.</param>
		internal void NotifySpanIndicatorAddedRemoved(SpanIndicator indicator)
		{
			// Indicators that do not change the font leave character widths unchanged, so no line
			// needs rewrapping.
			if (!indicator.HasFontChange)
				return;

			// While an edit is pending, indicators inside its deleted range are skipped because
			// the coming NotifyDocumentTextChanged rewraps that text anyway.
			if (!this.useDocumentLines && !this.pendingInvalidTextRange.IsDeleted && this.pendingInvalidTextRange.Contains(indicator.TextRange))
				return;

			this.InvalidateTextRange(indicator.TextRange);
		}

		// Prints the beginning offsets of the display lines
		internal void PrintDisplayLineOffsets()
		{
			// Writes diagnostic output through Trace, one line per display line with its start
			// offset and text.
			Trace.WriteLine("Available width: " + this.availableWidth.ToString());
			for (int i = 0; i < this.Count; i++)
				Trace.WriteLine(string.Format("Display line {0} starts at {1}: {2}", i, this[i].StartOffset, this.syntaxEditor.Document.GetSubstring(this[i].TextRange, LineTerminator.Newline)));
		}

		/// <summary>
		/// Removes display lines from startDisplayLineIndex up to the first one whose document line
		/// index is greater than endDocumentLineIndex, and drops their stored data from all three
		/// tables; this relies on documentLineIndices never decreasing, which ValidateRange keeps.
		/// </summary>
		private void RemoveRange(int startDisplayLineIndex, int endDocumentLineIndex)
		{
			int i = startDisplayLineIndex;
			for (; i < this.displayLineOffsets.Count; i++)
			{
				if (this.documentLineIndices[i] > endDocumentLineIndex)
					break;

				int id = this.displayLineDataIDs[i];
				if (id != InvalidDisplayLineDataID)
				{
					foreach (Hashtable hashtable in this.displayLineData)
					{
						if (hashtable.ContainsKey(id))
							hashtable.Remove(id);
					}
				}
			}

			// The same count is removed from all four parallel lists so that their indices stay
			// aligned.
			this.displayLineOffsets.RemoveRange(startDisplayLineIndex, i - startDisplayLineIndex);
			this.displayLineDataIDs.RemoveRange(startDisplayLineIndex, i - startDisplayLineIndex);
			this.documentLineIndices.RemoveRange(startDisplayLineIndex, i - startDisplayLineIndex);
			this.displayLineStates.RemoveRange(startDisplayLineIndex, i - startDisplayLineIndex);
		}

		/// <summary>
		/// Only stores the width; existing lines keep their wrapping until Invalidate or
		/// ValidateRange runs again.
		/// </summary>
		internal void SetAvailableWidth(int value)
		{
			this.availableWidth = value;
		}

		/// <summary>
		/// A non-null value assigns the line a data ID on first use and stores the value; null
		/// removes the value from the one table but keeps the line's ID.
		/// </summary>
		internal void SetObjectLineData(int index, int dataIndex, object value)
		{
			if ((this.useDocumentLines) || (this.IsVirtualLine(index)))
				return;

			int id = this.displayLineDataIDs[index];
			// Replacing
			if (value != null)
			{
				// Create
				if (id == InvalidDisplayLineDataID)
				{
					// The counter wraps from int.MaxValue to int.MinValue and steps over the
					// sentinel, so the first ID after Invalidate, which resets the counter to the
					// sentinel, is -32767.
					if (this.nextDisplayLineDataID == int.MaxValue)
						this.nextDisplayLineDataID = int.MinValue;
					else
						this.nextDisplayLineDataID++;
					if (this.nextDisplayLineDataID == InvalidDisplayLineDataID)
						this.nextDisplayLineDataID++;
					id = this.nextDisplayLineDataID;
					this.displayLineDataIDs[index] = id;
				}

				((Hashtable)this.displayLineData[dataIndex])[id] = value;
			}
			// Deleting
			else
			{
				if (id != InvalidDisplayLineDataID)
				{
					Hashtable hashtable = (Hashtable)this.displayLineData[dataIndex];
					if (hashtable.ContainsKey(id))
						hashtable.Remove(id);
				}
			}
		}

		/// <summary>
		/// For the screen, document-line mode needs no content dividers, no word wrap and outlining
		/// off; for printing, the print word wrap must be None and outlining may be on if nodes are
		/// printed expanded.
		/// </summary>
		private bool ShouldUseDocumentLines
		{
			get
			{
				if (this.isForPrinting)
					return ((!this.syntaxEditor.ContentDividersVisible) && (this.syntaxEditor.PrintSettings.WordWrap == WordWrapType.None) && (this.syntaxEditor.PrintSettings.ExpandOutliningNodes || (this.syntaxEditor.Document.Outlining.Mode == OutliningMode.None)));
				else
					return ((!this.syntaxEditor.ContentDividersVisible) && (this.syntaxEditor.WordWrap == WordWrapType.None) && (this.syntaxEditor.Document.Outlining.Mode == OutliningMode.None));
			}
		}

		internal SyntaxEditor SyntaxEditor
		{
			get { return this.syntaxEditor; }
		}

		/// <summary>
		/// Pairs a collapsed node with the measured pixel width of its collapsed text, which
		/// GetLayout uses as the width of the whole node.
		/// </summary>
		internal class CollapsedNodeData
		{
			internal int CollapsedTextWidth;
			internal OutliningNode Node;

			internal CollapsedNodeData(OutliningNode node, int collapsedTextWidth)
			{
				this.Node = node;
				this.CollapsedTextWidth = collapsedTextWidth;
			}
		}

		/// <summary>
		/// Updates the outlining states of lines and returns a value indicating whether outlining states changed.
		/// </summary>
		private bool UpdateOutliningStates(int startDisplayLineIndex, int endDisplayLineIndex)
		{
			// Walks the outlining parser across each display line in the range and writes a
			// DisplayLineOutliningState byte from the flags it reports; it returns true as soon as
			// any line's state differs from its previous value.
			bool foundLineChange = false;

			// An earlier edit may have deferred outlining updates, so that range is folded in
			// here.
			if (this.cachedOutliningDisplayLineRange != Range.Empty)
			{
				// Merge current range with the up until now unprocessed cached outlining line range

				startDisplayLineIndex = Math.Min(startDisplayLineIndex, this.cachedOutliningDisplayLineRange.Min);
				endDisplayLineIndex = Math.Max(endDisplayLineIndex, this.cachedOutliningDisplayLineRange.Max);

				this.cachedOutliningDisplayLineRange = Range.Empty;
			}

			OutliningNode currOutliningNode;
			ArrayList currOutliningStack;

			int oldStartOffset, oldEndOffset;
			bool reinitializeIncrementalParsing = false;

			int oldOutliningState = -1;

			// Initialize the incremental parse
			syntaxEditor.Document.Outlining.InitializeIncrementalParsing(this[startDisplayLineIndex].StartOffset, out currOutliningNode, out currOutliningStack);

			// Determine if the parse flags
			OutliningParseFlags nodeParseFlags = ((currOutliningNode.IsRoot) ? OutliningParseFlags.TopLevel : OutliningParseFlags.None);
			// The parse starts at the first line's start, so flags for a node that starts or ends
			// at that offset must be seeded here, because the incremental parse begins after it.
			if (!currOutliningNode.IsRoot)
			{
				if (currOutliningNode.StartOffset == this[startDisplayLineIndex].StartOffset)
				{
					if (currOutliningNode.ParentNode.IsRoot)
						nodeParseFlags |= OutliningParseFlags.TopLevel;
					if ((currOutliningNode.ParseData == null) || (currOutliningNode.ParseData.IndicatorVisible))
					{
						if (currOutliningNode.Expanded)
							nodeParseFlags |= OutliningParseFlags.ExpandedNodeStarts;
						else
							nodeParseFlags |= OutliningParseFlags.CollapsedNodeStarts;
					}
				}
				else if (((currOutliningNode.EndOffset - 1) == this[startDisplayLineIndex].StartOffset) && ((currOutliningNode.ParseData == null) || (currOutliningNode.ParseData.IndicatorVisible)))
					nodeParseFlags |= OutliningParseFlags.NodeEnds;
			}

			// Each line scans its offsets from start through end inclusive, and nodeParseFlags
			// collects what starts or ends on the line.
			for (int displayLineIndex = startDisplayLineIndex; displayLineIndex <= endDisplayLineIndex; displayLineIndex++)
			{
				oldStartOffset = this[displayLineIndex].StartOffset;
				oldEndOffset = this[displayLineIndex].EndOffset;

				// After a collapsed node was skipped on the previous line, the parser was
				// restarted, so start flags for the node it now sits in are rebuilt.
				if (reinitializeIncrementalParsing)
				{
					reinitializeIncrementalParsing = false;

					// Determine if the parse flags
					if ((!currOutliningNode.IsRoot) && (currOutliningNode.StartOffset == oldStartOffset))
					{
						if (currOutliningNode.ParentNode.IsRoot)
							nodeParseFlags |= OutliningParseFlags.TopLevel;
						if ((currOutliningNode.ParseData == null) || (currOutliningNode.ParseData.IndicatorVisible))
						{
							if (currOutliningNode.Expanded)
								nodeParseFlags |= OutliningParseFlags.ExpandedNodeStarts;
							else
								nodeParseFlags |= OutliningParseFlags.CollapsedNodeStarts;
						}
					}
				}
				for (int i = oldStartOffset; i <= oldEndOffset; i++)
				{
					// A collapsed node's contents are not scanned: the scan jumps to the node's
					// end and restarts the incremental parse there.
					if ((currOutliningNode != null) && (!currOutliningNode.Expanded))
					{
						// Skip collapsed nodes
						i = currOutliningNode.EndOffset;

						syntaxEditor.Document.Outlining.InitializeIncrementalParsing(i, out currOutliningNode, out currOutliningStack);
						reinitializeIncrementalParsing = true;
					}
					else
						syntaxEditor.Document.Outlining.PerformIncrementalParsing(i, ref currOutliningNode, ref currOutliningStack, ref nodeParseFlags);
				}

				// Maps the flags to a state: a line where a node starts or ends becomes a
				// Collapsed, Expanded or None variant (collapsed takes precedence), and any other
				// line becomes Filler; TopLevel picks the TopLevel or Contents family.
				bool isTopLevelLine = (nodeParseFlags & OutliningParseFlags.TopLevel) == OutliningParseFlags.TopLevel;
				bool hasNodeEnds = (nodeParseFlags & OutliningParseFlags.NodeEnds) == OutliningParseFlags.NodeEnds;
				bool hasExpandedNodeStarts = (nodeParseFlags & OutliningParseFlags.ExpandedNodeStarts) == OutliningParseFlags.ExpandedNodeStarts;
				bool hasCollapsedNodeStarts = (nodeParseFlags & OutliningParseFlags.CollapsedNodeStarts) == OutliningParseFlags.CollapsedNodeStarts;
				// The old state is read only until the first change is found, because after that
				// the result is settled.
				if (!foundLineChange)
					oldOutliningState = this.displayLineStates[displayLineIndex];

				if (hasNodeEnds | hasExpandedNodeStarts | hasCollapsedNodeStarts)
				{
					if (isTopLevelLine)
					{
						if (hasCollapsedNodeStarts)
							this.displayLineStates[displayLineIndex] = (byte)DisplayLineOutliningState.TopLevel_Collapsed;
						else
							this.displayLineStates[displayLineIndex] = (byte)(hasExpandedNodeStarts ? DisplayLineOutliningState.TopLevel_Expanded : DisplayLineOutliningState.TopLevel_None);
					}
					else
					{
						if (hasCollapsedNodeStarts)
							this.displayLineStates[displayLineIndex] = (byte)DisplayLineOutliningState.Contents_ContainsCollapsed;
						else
							this.displayLineStates[displayLineIndex] = (byte)(hasExpandedNodeStarts ? DisplayLineOutliningState.Contents_ContainsExpanded : DisplayLineOutliningState.Contents_ContainsNone);
					}
				}
				else
					this.displayLineStates[displayLineIndex] = (byte)(isTopLevelLine ? DisplayLineOutliningState.TopLevel_Filler : DisplayLineOutliningState.Contents_Filler);

				// If we haven't found a line change yet, test to see if this line's outlining state changed
				if (!foundLineChange)
					foundLineChange = (this.displayLineStates[displayLineIndex] != oldOutliningState);

				// Flags reset for the next line, keeping only TopLevel when the parser is back at
				// the root.
				nodeParseFlags = ((currOutliningNode.IsRoot) ? OutliningParseFlags.TopLevel : OutliningParseFlags.None);
			}

			return foundLineChange;
		}

		/// <summary>
		/// Switches between document-line mode and wrapped mode when the settings call for it,
		/// resets version to 0 and rebuilds; it returns true only when the mode changed.
		/// </summary>
		internal bool UpdateUseDocumentLines()
		{
			if (this.useDocumentLines != this.ShouldUseDocumentLines)
			{
				this.useDocumentLines = !this.useDocumentLines;
				this.version = 0;
				this.Invalidate();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Inserts display lines starting at startDisplayLineIndex by scanning characters from the
		/// start of startDocumentLineIndex, and stops when a break would begin a document line past
		/// endDocumentLineIndex or the document ends; it returns the index after the last inserted
		/// line.
		/// </summary>
		private int ValidateRange(int startDisplayLineIndex, int startDocumentLineIndex, int endDocumentLineIndex)
		{
			char ch;
			// columnWidth counts characters on the current display line (a collapsed node counts
			// its collapsed text length), while displayColumnWidth counts visual columns with tabs
			// expanded and is used to find tab stops.
			int columnWidth = 0;
			byte currCharWidth = 0;
			OutliningNode currOutliningNode = this.syntaxEditor.Document.Outlining.RootNode;
			CollapsedNodeData collapsedNodeData = null;
			CollapsedNodeData[] collapsedNodesData = null;
			Document document = this.syntaxEditor.Document;
			int documentLength = document.Length;
			int displayColumnWidth = 0;
			int currentDisplayLineIndex = startDisplayLineIndex;
			int currDocumentLineIndex = startDocumentLineIndex;

			bool expandOutliningNodesWhenPrinting = this.isForPrinting && this.syntaxEditor.PrintSettings.ExpandOutliningNodes;
			bool hideCollapsedNode = false;
			int lineCountMinusOne = document.Lines.Count - 1;

			// -1 when scanning the last document line, since no following line start can be
			// reached.
			int nextDocumentLineOffset = ((currDocumentLineIndex == lineCountMinusOne) ? -1 : document.Lines.GetLineStartOffset(currDocumentLineIndex + 1));
			int nextWordStartOffset = -1;

			bool isUsingOutlining = (document.Outlining.Mode != OutliningMode.None);

			ArrayList currOutliningStack = null;
			OutliningParseFlags nestedOutliningNodeParseFlags = OutliningParseFlags.None;

			SyntaxEditorRenderingCache syntaxEditorRenderingCache = this.syntaxEditor.RenderingCache;
			int docOffset = document.Lines.GetLineStartOffset(currDocumentLineIndex);
			int tabWidth = document.TabSize;
			IToken currToken = null;
			TokenStream tokenStream = document.GetTokenStream(document.Tokens.IndexOf(docOffset));
			int currDisplayLineWidth = 0;
			IWordBreakFinder wordBreakFinder = document.Language.WordBreakFinder;
			WordWrapType wordWrapType = (this.isForPrinting ? this.syntaxEditor.PrintSettings.WordWrap : this.syntaxEditor.WordWrap);
			// Characters since the last allowed break point; on a width overflow the scan backs up
			// by this many so that the partial word moves to the next line.
			int lengthAvailableForWrapSinceWordBreak = 0;

			if (wordWrapType == WordWrapType.Word)
				nextWordStartOffset = wordBreakFinder.FindNextWordStart(document, docOffset);

			// The first display line always starts at the start of the first document line being
			// validated.
			this.displayLineOffsets.Insert(currentDisplayLineIndex, document.Lines.GetLineStartOffset(currDocumentLineIndex));
			this.displayLineDataIDs.Insert(currentDisplayLineIndex, InvalidDisplayLineDataID);
			this.documentLineIndices.Insert(currentDisplayLineIndex, currDocumentLineIndex);
			this.displayLineStates.Insert(currentDisplayLineIndex, 0);
			currentDisplayLineIndex++;

			if (isUsingOutlining)
				this.syntaxEditor.Document.Outlining.InitializeIncrementalParsing(docOffset, out currOutliningNode, out currOutliningStack);

			currToken = tokenStream.Read();

			// Loop through characters
			for (int charOffset = docOffset; charOffset < documentLength; )
			{
				// Moves to the next token once the scan reaches that token's start offset.
				if (charOffset >= tokenStream.Peek().StartOffset)
					currToken = tokenStream.Read();

				if (isUsingOutlining)
					this.syntaxEditor.Document.Outlining.PerformIncrementalParsing(charOffset, ref currOutliningNode, ref currOutliningStack, ref nestedOutliningNodeParseFlags);

				#region If Here, Rendering a Collapsed Node

				// Replaces a collapsed node with its collapsed text unless nodes are printed
				// expanded or the node's trailing newline was just kept back.
				if ((!hideCollapsedNode) && (!expandOutliningNodesWhenPrinting) && (charOffset < documentLength) && (!currOutliningNode.Expanded))
				{
					string collapsedText = currOutliningNode.GetCollapsedText();

					// Get the width for the text based on the highlighting style
					int textWidth = syntaxEditorRenderingCache.MeasureText(collapsedText, syntaxEditorRenderingCache.CollapsibleTextHighlightingStyle);

					// Line wrap at the outlining node start if it won't fit
					if ((columnWidth > 0) && (currDisplayLineWidth + textWidth > this.availableWidth))
					{
						// If the collapsed text does not fit after other content, a new display
						// line is started at the node.
						this.displayLineOffsets.Insert(currentDisplayLineIndex, charOffset);
						this.displayLineDataIDs.Insert(currentDisplayLineIndex, InvalidDisplayLineDataID);
						this.documentLineIndices.Insert(currentDisplayLineIndex, currDocumentLineIndex);
						this.displayLineStates.Insert(currentDisplayLineIndex, 0);
						currentDisplayLineIndex++;

						// Reset
						currDisplayLineWidth = 0;
						columnWidth = 0;
						displayColumnWidth = 0;
					}

					// Save this node's data in the line index's display line range
					collapsedNodeData = new CollapsedNodeData(currOutliningNode, textWidth);
					// The node is appended to the collapsed node array of the line it is rendered
					// on, keeping document order for GetLayout.
					collapsedNodesData = (CollapsedNodeData[])this.GetObjectLineData(currentDisplayLineIndex - 1, 0);
					if (collapsedNodesData == null)
						collapsedNodesData = new CollapsedNodeData[] { collapsedNodeData };
					else
					{
						CollapsedNodeData[] newCollapsedNodesData = new CollapsedNodeData[collapsedNodesData.Length + 1];
						Array.Copy(collapsedNodesData, newCollapsedNodesData, collapsedNodesData.Length);
						newCollapsedNodesData[newCollapsedNodesData.Length - 1] = collapsedNodeData;
						collapsedNodesData = newCollapsedNodesData;
					}
					this.SetObjectLineData(currentDisplayLineIndex - 1, 0, collapsedNodesData);

					// Skip to the end of the node
					charOffset = currOutliningNode.EndOffset - 1;

					// Flag that we have found and hide a collapsed node
					hideCollapsedNode = true;

					// If the parse data for the node does not surround content
					if ((document[charOffset] != '\n') || (currOutliningNode.ParseData == null) || (currOutliningNode.ParseData.IsLanguageTransition))
					{
						// When the node does not end with a newline of non-transition parse data,
						// the scan moves past the node; otherwise it stays on that '\n' with
						// hideCollapsedNode set, so the next pass handles the newline as an
						// ordinary character and breaks the document line.
						charOffset++;
						hideCollapsedNode = false;
					}

					// Rebuild new state so the next character test is after the node end
					this.syntaxEditor.Document.Outlining.InitializeIncrementalParsing(charOffset, out currOutliningNode, out currOutliningStack);

					// Increment line width by the node's text width
					unchecked
					{
						// Width and column counters are updated in unchecked blocks, so overflow
						// wraps instead of throwing even in a checked build.
						currDisplayLineWidth += textWidth;
					}

					// Increment
					unchecked
					{
						columnWidth += collapsedText.Length;
						displayColumnWidth += collapsedText.Length;
						if ((wordWrapType == WordWrapType.None) || (wordWrapType == WordWrapType.Character))
							lengthAvailableForWrapSinceWordBreak = 0;
						else
							lengthAvailableForWrapSinceWordBreak += collapsedText.Length;
					}

					// The node may span several document lines, so the current document line and
					// the next line's start are looked up again.
					currDocumentLineIndex = document.Lines.IndexOf(charOffset);

					// Recalculate this for later use
					if (currDocumentLineIndex >= lineCountMinusOne)
						nextDocumentLineOffset = -1;
					else
						nextDocumentLineOffset = document.Lines[currDocumentLineIndex + 1].StartOffset;
				}
				#endregion
				#region If Here, Not Rendering a Collapsed Node
				else
				{
					hideCollapsedNode = false;

					ch = document[charOffset];

					// Increment character width
					if (ch == '\t')
					{
						// Example with TabSize 4 at display column 6: 4 - 6 % 4 = 2 columns, so
						// the width is twice the tab's character width, clamped to 255; one column
						// is added here and one more below, reaching column 8.
						currCharWidth = (byte)Math.Min(byte.MaxValue, (tabWidth - displayColumnWidth % tabWidth) * syntaxEditorRenderingCache.GetCharWidth(charOffset));
						if ((tabWidth - displayColumnWidth % tabWidth) > 1)
							displayColumnWidth += (tabWidth - displayColumnWidth % tabWidth) - 1;
					}
					else
					{
						// Lines with content dividers are flagged in data table 1 (before the
						// token's first character) or table 2 (after its last character).
						switch (currToken.ContentDividerTypeResolved)
						{
							case TokenContentDividerType.Before:
								// Check start offset to see if this char layout's token is the token
								if (currToken.StartOffset == charOffset)
									this.SetObjectLineData(currentDisplayLineIndex - 1, 1, true);
								break;
							case TokenContentDividerType.After:
								// Check end offset to see if this char layout's token is the token
								if (document.Tokens.GetTokenEndOffset(tokenStream.Position - 1) == (charOffset + 1))
									this.SetObjectLineData(currentDisplayLineIndex - 1, 2, true);
								break;
						}
						currCharWidth = syntaxEditorRenderingCache.GetCharWidth(charOffset);
					}
					// Counters advance for every character, including a newline, before the wrap
					// test.
					currDisplayLineWidth += currCharWidth;
					columnWidth++;
					unchecked { displayColumnWidth++; }
					lengthAvailableForWrapSinceWordBreak++;

					#region Handle Wrapping
					// If a character reached the document line break, or reached end of rendering surface, wrap now
					if ((charOffset + 1 == nextDocumentLineOffset) || (currDisplayLineWidth > availableWidth) || (columnWidth > short.MaxValue))
					{
						// A break happens at a document line end, when the width exceeds
						// availableWidth, or past short.MaxValue columns; only a document line end
						// advances currDocumentLineIndex.
						if (charOffset + 1 == nextDocumentLineOffset)
						{
							if ((currDocumentLineIndex = currDocumentLineIndex + 1) >= lineCountMinusOne)
								nextDocumentLineOffset = -1;
							else
								nextDocumentLineOffset = document.Lines.GetLineStartOffset(currDocumentLineIndex + 1);
						}
						else if (columnWidth > lengthAvailableForWrapSinceWordBreak)
						{
							// A width overflow with a break point moves the partial word to the
							// next line: with columnWidth 12 and 4 characters since the break,
							// charOffset drops by 4 and the new line starts at charOffset + 1;
							// with no break point and more than one character, only the
							// overflowing character moves, and a lone character stays.
							columnWidth -= lengthAvailableForWrapSinceWordBreak;
							charOffset -= lengthAvailableForWrapSinceWordBreak;
						}
						else if (columnWidth > 1)
							charOffset--;

						// Lines of later document lines are left as they were, so the scan ends
						// without inserting a line for them.
						if (currDocumentLineIndex > endDocumentLineIndex)
							break;

						this.displayLineOffsets.Insert(currentDisplayLineIndex, charOffset + 1);
						this.displayLineDataIDs.Insert(currentDisplayLineIndex, InvalidDisplayLineDataID);
						this.documentLineIndices.Insert(currentDisplayLineIndex, currDocumentLineIndex);
						this.displayLineStates.Insert(currentDisplayLineIndex, 0);
						currentDisplayLineIndex++;

						// Reset
						currDisplayLineWidth = 0;
						columnWidth = 0;
						displayColumnWidth = 0;
						lengthAvailableForWrapSinceWordBreak = 0;

						// Word wrap looks up the next word start again from the new line's
						// position.
						if (wordWrapType == WordWrapType.Word)
							nextWordStartOffset = wordBreakFinder.FindNextWordStart(document, charOffset);
					}

					// Set the number of characters available to be displayed before a wrap based on the word wrap type
					if ((wordWrapType == WordWrapType.None) || (wordWrapType == WordWrapType.Character))
						lengthAvailableForWrapSinceWordBreak = 0;
					else if (wordWrapType == WordWrapType.Word)
					{
						// Under Word wrap, reaching a new word start begins counting again from 1;
						// under any other type besides None and Character, each token start that
						// is not a newline is a break point.
						if (charOffset >= nextWordStartOffset)
						{
							nextWordStartOffset = wordBreakFinder.FindNextWordStart(document, charOffset);
							lengthAvailableForWrapSinceWordBreak = 1;
						}
					}
					else if ((ch != '\n') && (currToken.StartOffset == charOffset))
						lengthAvailableForWrapSinceWordBreak = 1;
					#endregion

					// The loop has no increment, because the collapsed branch sets charOffset
					// itself.
					charOffset++;
				}
				#endregion
			}

			// Each rebuild changes the version, wrapping from int.MaxValue to int.MinValue instead
			// of overflowing.
			this.version = (this.version == int.MaxValue ? int.MinValue : this.version + 1);

			return currentDisplayLineIndex;
		}

		/// <summary>
		/// In document-line mode the document lines' version is reported, because the collection
		/// holds no data of its own.
		/// </summary>
		internal int Version
		{
			get
			{
				if (this.useDocumentLines)
					return this.syntaxEditor.Document.Lines.version;
				else
					return this.version;
			}
		}

		/// <summary>
		/// Printing always reports -1, and the screen uses the editor's value.
		/// </summary>
		internal int WordWrapColumnIndex
		{
			get
			{
				if (this.isForPrinting)
					return -1;
				else
					return this.syntaxEditor.WordWrapColumnIndex;
			}
		}


		#region Public Properties

		public int Count
		{
			get
			{
				if (this.useDocumentLines)
					return this.syntaxEditor.Document.Lines.Count;
				else
					return this.displayLineOffsets.Count;
			}
		}

		/// <summary>
		/// Returns the index of the display line containing the specified document offset.
		/// </summary>
		/// <param name="offset">The document offset.</param>
		/// <returns>A display line index.</returns>
		public int IndexOf(int offset)
		{
			if (this.useDocumentLines)
				return this.syntaxEditor.Document.Lines.IndexOf(offset);
			
			// Force bounds of document
			offset = Math.Max(0, Math.Min(this.syntaxEditor.Document.Length, offset));

			// displayLineOffsets is sorted, so an exact match is the line starting there;
			// otherwise ~index is the insertion point and the line before it contains the offset:
			// with offsets [0, 10, 25], offset 12 gives ~index 2 and returns 1.
			int index = this.displayLineOffsets.BinarySearch(offset);
			if (index >= 0)
				return index;
			
			return Math.Max(0, ~index - 1);
		}


		/// <summary>
		/// Returns a value indicating whether the specified index is a virtual line (beyond the last line's index).
		/// </summary>
		/// <param name="index">The display line index.</param>
		/// <returns>If <see langword="true"/>, is a virtual line; otherwise, <see langword="false"/>.</returns>
		public bool IsVirtualLine(int index)
		{
			// Every index at or past Count is virtual.
			return (index >= this.Count);
		}

		/// <summary>
		/// Returns a <see cref="DisplayLine"/> at the specified index.
		/// </summary>
		/// <param name="index">The display line index.</param>
		/// <returns>A <see cref="DisplayLine"/> instance.</returns>
		public DisplayLine this[int index]
		{
			get
			{
				if (index < 0)
					throw new ArgumentOutOfRangeException("index");

				// Indices past the end yield a virtual line that starts at the document length,
				// and negative indices throw.
				if (index >= this.Count)
					return new DisplayLine(this, index, this.syntaxEditor.Document.Length);

				if (this.useDocumentLines)
					return new DisplayLine(this, index, this.syntaxEditor.Document.Lines[index].StartOffset);

				return new DisplayLine(this, index, this.displayLineOffsets[index]);
			}
		}

		#endregion
	}
}
