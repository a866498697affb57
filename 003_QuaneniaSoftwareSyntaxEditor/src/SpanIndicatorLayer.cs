using System;


namespace QuaneniaSoftware.SyntaxEditor {

    /// <summary>
    /// Represents a continuous layer of <see cref="SpanIndicator"/> objects.
    /// </summary>
    /// <remarks>
    /// <para>
    /// An indicator layer, like most other syntax editor features that involve text ranges, performs a
    /// smart adjustment (a.k.a. "life preservation") to modifications that occur within its range.  
    /// For example, for a range from offset 50 to 100, if a modification of 5 characters is made at 
    /// offset 60, the range's length will automatically be adjusted to 105.
    /// </para>
    /// </remarks>
    public class SpanIndicatorLayer :  TextRangeLayerBase {
        /// <summary>
        /// Higher values sort later in the layer collection, since the collection orders layers by
        /// ascending DisplayPriority.
        /// </summary>
        private int           displayPriority;			// Integer
        private Document      document;			        // Document
        /// <summary>
        /// Counts bound indicators whose HasFontChange is true; every add increments it and every
        /// removal path decrements it, so HasFontChange stays cheap to query.
        /// </summary>
        private int           fontChangeIndicatorCount;	// Integer
        /// <summary>
        /// Set while text is changing and read when the change completes; indicators below this
        /// index may be removed if the edit deletes or collapses them, and -1 means no indicator
        /// qualifies.
        /// </summary>
        private int			  pendingAdjustStartIndex;
        /// <summary>
        /// Last index whose indicator was unhooked from the lines before the edit, so only
        /// indicators up to here are re-added to the lines afterwards.
        /// </summary>
        private int			  pendingRebindEndIndex;
        /// <summary>
        /// First index touched by the pending edit, or -1 when the edit reaches no indicator and
        /// the post-edit pass does nothing.
        /// </summary>
        private int		      pendingRebindStartIndex;

        private bool visible = true;

        /// <summary>
        /// The display priority of the bracket highlighting <see cref="SpanIndicatorLayer"/> instance.
        /// </summary>
        public const int BracketHighlightingDisplayPriority = 500;
        
        /// <summary>
        /// The key for the bracket highlighting <see cref="SpanIndicatorLayer"/> instance.
        /// </summary>
        public const string BracketHighlightingKey = "Bracket highlighting";
        
        /// <summary>
        /// The display priority of the breakpoint <see cref="SpanIndicatorLayer"/> instance.
        /// </summary>
        public const int BreakpointDisplayPriority = 200;
        
        /// <summary>
        /// The key for the breakpoint <see cref="SpanIndicatorLayer"/> instance.
        /// </summary>
        public const string BreakpointKey = "Breakpoint";
        
        /// <summary>
        /// The display priority of the code snippets <see cref="SpanIndicatorLayer"/> instance.
        /// </summary>
        public const int CodeSnippetsDisplayPriority = 400;
        
        /// <summary>
        /// The key for the code snippets <see cref="SpanIndicatorLayer"/> instance.
        /// </summary>
        public const string CodeSnippetsKey = "Code snippets";

        /// <summary>
        /// The display priority of the current statement <see cref="SpanIndicatorLayer"/> instance.
        /// </summary>
        public const int CurrentStatementDisplayPriority = 300;

        /// <summary>
        /// The key for the current statement <see cref="SpanIndicatorLayer"/> instance.
        /// </summary>
        public const string CurrentStatementKey = "Current statement";

        /// <summary>
        /// The display priority of the disappearing <see cref="SpanIndicatorLayer"/> instance.
        /// </summary>
        public const int DisappearingDisplayPriority = 700;
        
        /// <summary>
        /// The key for the disappearing <see cref="SpanIndicatorLayer"/> instance.
        /// </summary>
        public const string DisappearingKey = "Disappearing";
        
        /// <summary>
        /// The display priority of the find result <see cref="SpanIndicatorLayer"/> instance.
        /// </summary>
        public const int FindResultDisplayPriority = 600;
        
        /// <summary>
        /// The key for the find result <see cref="SpanIndicatorLayer"/> instance.
        /// </summary>
        public const string FindResultKey = "Find result";
        
        /// <summary>
        /// The display priority of the read-only <see cref="SpanIndicatorLayer"/> instance.
        /// </summary>
        public const int ReadOnlyDisplayPriority = 0;

        /// <summary>
        /// The key for the read-only <see cref="SpanIndicatorLayer"/> instance.
        /// </summary>
        public const string ReadOnlyKey = "Read-only";

        /// <summary>
        /// The display priority of the smart tags <see cref="SpanIndicatorLayer"/> instance.
        /// </summary>
        public const int SmartTagsPriority = 800;

        /// <summary>
        /// The key for the smart tags <see cref="SpanIndicatorLayer"/> instance.
        /// </summary>
        public const string SmartTagsKey = "Smart tags";

        /// <summary>
        /// The display priority of the syntax error <see cref="SpanIndicatorLayer"/> instance.
        /// </summary>
        public const int SyntaxErrorDisplayPriority = 900;
        
        /// <summary>
        /// The key for the syntax error <see cref="SpanIndicatorLayer"/> instance.
        /// </summary>
        public const string SyntaxErrorKey = "Syntax error";
        
        /// <summary>
        /// Initializes a new instance of the SpanIndicatorLayer class.
        /// </summary>
        /// <param name="key">The unique key identifying the <see cref="SpanIndicatorLayer"/>.</param>
        /// <param name="displayPriority">The display priority for the <see cref="SpanIndicatorLayer"/>.</param>
        public SpanIndicatorLayer(string key, int displayPriority) : base(key) {
            // The priority is fixed at construction, because the owning collection sorts layers
            // only when one is added.
            this.displayPriority	= displayPriority;
        }

        /// <summary>
        /// Gets whether this layer contains any indicators that modify the font.
        /// </summary>
        internal bool HasFontChange {
            get { return (fontChangeIndicatorCount > 0); }
        }

        /// <summary>
        /// Adds an indicator to the layer.
        /// </summary>
        /// <param name="indicator">A <see cref="SpanIndicator"/> instance.</param>
        /// <param name="offset">The character index where the indicator begins.</param>
        /// <param name="length">The length of the range.</param>
        /// <returns>The specified <see cref="SpanIndicator"/> that was added.</returns>
        public SpanIndicator Add(SpanIndicator indicator, int offset, int length) {
            return Add(indicator, new TextRange(offset, offset + length), true);
        }

        /// <summary>
        /// Adds an indicator to the layer.
        /// </summary>
        /// <param name="indicator">A <see cref="SpanIndicator"/> instance.</param>
        /// <param name="textRange">A <see cref="TextRange"/> instance.</param>
        /// <returns>The specified <see cref="SpanIndicator"/> that was added.</returns>
        public SpanIndicator Add(SpanIndicator indicator, TextRange textRange) {
            return Add(indicator, textRange, true);
        }

        /// <summary>
        /// Adds an indicator to the layer.
        /// </summary>
        /// <param name="indicator">A <see cref="SpanIndicator"/> instance.</param>
        /// <param name="textRange">A <see cref="TextRange"/> instance.</param>
        /// <param name="throwOnTextRangeException">Whether to throw an exception if the <paramref name="indicator"/> is not successfully added.</param>
        /// <returns>The specified indicator that was added.</returns>
        public SpanIndicator Add(SpanIndicator indicator, TextRange textRange, bool throwOnTextRangeException) {
            // The layer needs its document to clamp ranges and to raise events, so an unbound
            // layer cannot accept indicators.
            if (!IsBound) throw new ArgumentException("The layer is not yet bound to a document.  Please add the layer to a document before adding any indicators to it.");
            // An indicator holds a single range and a single layer, so it cannot be bound in two
            // places at once.
            if (indicator.IsBound) throw new ArgumentException("The indicator is already bound to a document.  Please either remove it from its existing binding or create a new indicator.");
            
            // Normalize runs before clamping so a reversed range, for example 100 to 50, becomes
            // 50 to 100 before AdjustForDocument trims it.
            textRange.Normalize();
            textRange.AdjustForDocument(document);

            // Don't allow zero-length range?
            if ((textRange.IsZeroLength) && (!indicator.AllowZeroLength)) {
                if (throwOnTextRangeException) throw new ArgumentException("The indicator is not allowed to be zero-length.  This also may have occurred if you specified a TextRange that is outside the bounds of the document.");
                return null;
            }

            ((ITextRange)indicator).TextRange = textRange;
            // The range must be assigned before AddInternal, which places the indicator by its
            // range; -1 means it overlapped an existing one and nothing was added.
            if (this.AddInternal(indicator) == -1) {
                if (throwOnTextRangeException) throw new ArgumentOutOfRangeException("The specified indicator overlaps with another existing indicator.");
                return null;
            }

            // The font-change count is updated only after a successful insert, so an overlap
            // rejection leaves it unchanged.
            if (indicator.HasFontChange) fontChangeIndicatorCount++;

            indicator.SetLayer(this);
            document.Lines.AddSpanIndicator(indicator);
            document.OnIndicatorAdded(new IndicatorEventArgs(indicator));
            document.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.InvalidatePaint));
            
            return indicator;
        }

        /// <summary>
        /// Removes all of the indicators from a layer.
        /// </summary>
        public void Clear() {
            // The loop walks backwards so that removing index i does not shift the indices still
            // waiting to be visited.
            for (int i = this.Count - 1; i >= 0; i--) {
                SpanIndicator indicator = this[i];
                if (indicator.HasFontChange) fontChangeIndicatorCount--;
                document.Lines.RemoveSpanIndicator(indicator);
                this.RemoveAtInternal(i);

                document.OnIndicatorRemoved(new IndicatorEventArgs(indicator));
                indicator.SetLayer(null);
            }

            // The loop above dereferences document whenever Count is nonzero, so this null check
            // only protects the empty-layer case.
            if (document != null) document.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.InvalidatePaint));
        }

        /// <summary>
        /// Removes all of the indicators from a layer whose name matches the specified value.
        /// </summary>
        /// <param name="name">The value associated with the indicator name.</param>
        /// <exception cref="ArgumentException"><paramref name="name"/> is a null reference.</exception>
        public void Clear(string name) {
            // Unlike Clear(), this overload refuses to run on an unbound layer, even when no
            // indicator would match.
            if (!IsBound) throw new ArgumentException("The layer is not yet bound to a document.  Please add the layer to a document before clearing indicators in it.");

            for (int i = this.Count - 1; i >= 0; i--) {
                SpanIndicator indicator = this[i];
                // Names are compared with string equality, so a null name matches only indicators
                // whose Name is also null.
                if (indicator.Name == name) {
                    if (indicator.HasFontChange) fontChangeIndicatorCount--;
                    document.Lines.RemoveSpanIndicator(indicator);
                    this.RemoveAtInternal(i);

                    document.OnIndicatorRemoved(new IndicatorEventArgs(indicator));
                    indicator.SetLayer(null);
                }
            }

            document.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.InvalidatePaint));
        }

        /// <summary>
        /// Returns whether the <see cref="SpanIndicatorLayer"/> contains the specified indicator.
        /// </summary>
        /// <param name="indicator">A specified <see cref="SpanIndicator"/>.</param>
        /// <returns>Whether the document contains the specified indicator.</returns>
        public bool Contains(SpanIndicator indicator) {
            return this.Contains((ITextRange)indicator);
        }

        /// <summary>
        /// Returns whether the <see cref="SpanIndicatorLayer"/> contains an indicator with the specified name.
        /// </summary>
        /// <param name="name">The value of a <see cref="SpanIndicator.Name"/> property of an indicator.</param>
        /// <returns>Whether the document contains an indicator with the specified name.</returns>
        public bool Contains(string name) {
            return (this.IndexOf(name) != -1);
        }

		/// <summary>
		/// Gets the display priority of the layer.
		/// </summary>
        public int DisplayPriority {
            get { return displayPriority; }
        }

		/// <summary>
		/// Returns all indicator objects that are at the specific text range.
		/// </summary>
		/// <param name="textRange">A <see cref="TextRange"/> instance.</param>
		/// <returns>An array of all indicator objects at the specified text range.</returns>
		public SpanIndicator[] GetIndicatorsForTextRange(TextRange textRange) {
            // The search starts one offset before the range start, so an indicator ending exactly
            // at StartOffset is still reached and tested by OverlapsWith.
            int index = this.BinarySearch(Math.Max(0, textRange.StartOffset - 1));
			// A negative result is the complement of the insertion point, which is where the scan
			// begins.
			if (index < 0) index = ~index;

			int firstIndex = -1;
			int resultLength = 0;

			// Matches are assumed to form one contiguous run of indices; the scan stops at the
			// first indicator starting after EndOffset.
			for (; index < this.Count; index++) {
                if (this[index].TextRange.OverlapsWith(textRange)) {
					if (firstIndex == -1) firstIndex = index;
					resultLength++;
                }
				else if (this[index].TextRange.StartOffset > textRange.EndOffset)
					break;
			}

            SpanIndicator[] result = new SpanIndicator[resultLength];
			// Because the run is contiguous, a single block copy from firstIndex returns every
			// match, and an empty array is returned when nothing matches.
			if (resultLength > 0) this.CopyTo(firstIndex, result, 0, resultLength);

			return result;
		}

        /// <summary>
        /// Returns the index of the specified <see cref="SpanIndicator"/>.
        /// </summary>
        /// <param name="indicator">A <see cref="SpanIndicator"/> instance.</param>
        /// <returns>The index of the specified <see cref="SpanIndicator"/>.</returns>
        /// <exception cref="ArgumentException"><paramref name="indicator"/> is a null reference.</exception>
        public int IndexOf(SpanIndicator indicator) {
            return this.IndexOf((ITextRange)indicator);
        }

        /// <summary>
        /// Returns the index of the first <see cref="SpanIndicator"/> whose name matches the specified value.
        /// </summary>
        /// <param name="name">The value associated with the indicator name.</param>
        /// <returns>The index of the specified <see cref="SpanIndicator"/>.</returns>
        /// <exception cref="ArgumentException"><paramref name="name"/> is a null reference.</exception>
        public int IndexOf(string name) {
            // This is a linear scan because the layer is sorted by offset, not by name; the first
            // match in offset order is returned.
            for (int i = 0; i < this.Count; i++) {
                if (this[i].Name == name) return i;
            }

            return -1;
        }

		/// <summary>
		/// Gets whether the layer is bound to a document.
		/// </summary>
        public bool IsBound {
            get { return (document != null); }
        }

        /// <summary>
        /// Gets the <see cref="Document"/> for the layer.
        /// </summary>
        public Document Document {
            get { return document; }
        }

        /// <summary>
        /// The method called when the layer is notified of a document's text changes.
        /// </summary>
        /// <param name="e">A <see cref="DocumentModificationEventArgs"/> instance containing the event data.</param>
        protected internal override void NotifyDocumentTextChanged(DocumentModificationEventArgs e) {
            // Pending rebind?
            if (pendingRebindStartIndex != -1) {
				// This walks backwards so that RemoveAtInternal on index i does not disturb lower
				// indices that are still to be processed.
				for (int i = this.Count - 1; i >= pendingRebindStartIndex; i--) {
					SpanIndicator indicator = this[i];
                    TextRange textRange = indicator.TextRange;

					int len = textRange.Length;
                    // An indicator grows at its end boundary only if it is the last one, or if its
                    // end after the deletion would still fall short of the next indicator's start,
                    // so it cannot grow into its neighbour.
                    bool expandOnBoundaries = ((indicator.ExpandOnBoundaries) && ((i == this.Count - 1) || (textRange.EndOffset - (((e.Modification.StartOffset < textRange.EndOffset)) ? Math.Min(e.Modification.DeletedText.Length, textRange.EndOffset - e.Modification.StartOffset) : 0) < this[i + 1].TextRange.StartOffset)));
                    textRange.AdjustForModification(e.Modification, indicator.ExpandOnBoundaries, expandOnBoundaries, indicator.AllowZeroLength);

                    // A zero-length range wedged exactly between its two neighbours is marked
                    // deleted, so an empty marker does not remain at their shared boundary.
                    if ((textRange.IsZeroLength) && (!textRange.IsDeleted) && (i > 0) && (i < this.Count - 1)) {
						if (this[i - 1].TextRange.EndOffset == textRange.StartOffset) {
							if (this[i + 1].TextRange.StartOffset == textRange.EndOffset) textRange = TextRange.Deleted;
						}
					}

                    // Indices at or above pendingAdjustStartIndex are never removed here; they
                    // only take the adjusted range.
                    if (i < pendingAdjustStartIndex) {
                        if ((textRange.IsDeleted) || ((textRange.IsZeroLength) && (!indicator.AllowZeroLength))) {
                            if (indicator.HasFontChange) fontChangeIndicatorCount--;
                            this.RemoveAtInternal(i);
                            document.OnIndicatorRemoved(new IndicatorEventArgs(indicator));
                            indicator.SetLayer(null);
                            ((ITextRange)indicator).TextRange = TextRange.Deleted;
                            continue;
                        }
                        else {
                            ((ITextRange)indicator).TextRange = textRange;
                            // Only indicators that NotifyDocumentTextChanging unhooked from the
                            // lines, up to pendingRebindEndIndex, are re-added.
                            if (i <= pendingRebindEndIndex) document.Lines.AddSpanIndicator(indicator);
                        }
                    }
                    else {
                        ((ITextRange)indicator).TextRange = textRange;
                        if (i <= pendingRebindEndIndex) document.Lines.AddSpanIndicator(indicator);
                    }

                    // The resize event fires only when the length changed; a pure shift in
                    // position raises nothing.
                    if (textRange.Length != len) document.OnIndicatorResized(new IndicatorEventArgs(indicator));
                }
            }
        }
        
        /// <summary>
        /// The method called when the layer is notified of a document's text changing.
        /// </summary>
        /// <param name="e">A <see cref="DocumentModificationEventArgs"/> instance containing the event data.</param>
        protected internal override void NotifyDocumentTextChanging(DocumentModificationEventArgs e) {
            // Both markers are reset first, so an early return below makes
            // NotifyDocumentTextChanged do nothing.
            pendingAdjustStartIndex = -1;
            pendingRebindStartIndex = -1;
            
            // If the text is being replaced, it's far easier to just clear ourselves out than to bother trying
            // to adjust for all the modification flags and text range changes
            if ((e.Modification.HasFlag(DocumentModificationFlags.TextReplacement)) && (e.Document.Length > 0)) {
                this.Clear();
                return;
            }

			// Determine region that can be affected by the modification from which to rebind span indicators
			int startOffset = e.Modification.StartOffset;
            // The affected region is widened to the end of the line holding the deletion end,
            // because indicators are tracked per line.
            int endOffset = Math.Max(e.Modification.DeletionEndOffset, e.Document.Lines[e.Modification.DeletionEndLineIndex].EndOffset);

			// Abort and rebind
            pendingRebindEndIndex = this.BinarySearch(endOffset + 1);
            if (pendingRebindEndIndex < 0) pendingRebindEndIndex = ~pendingRebindEndIndex;
            // This clamps an insertion point equal to Count back to the last valid index; on an
            // empty layer it becomes -1 and the loop below does not run.
            pendingRebindEndIndex = Math.Min(pendingRebindEndIndex, this.Count - 1);

			for (int i = pendingRebindEndIndex; i >= 0; i--) {
                SpanIndicator indicator = this[i];
                // Indicators that expand on boundaries reach one character further, so an edit
                // exactly at their end still counts as touching them.
                if (startOffset >= indicator.TextRange.EndOffset + (indicator.ExpandOnBoundaries ? 1 : 0)) break;

                pendingRebindStartIndex = i;
                // An indicator lying wholly after the edit region moves pendingAdjustStartIndex
                // down. Otherwise the first overlap found sets it to Count, so that overlapping
                // indicators stay removable.
                if (endOffset < indicator.TextRange.StartOffset - (indicator.ExpandOnBoundaries ? 1 : 0)) pendingAdjustStartIndex = i;
                else if (pendingAdjustStartIndex == -1) pendingAdjustStartIndex = this.Count;
                
                document.Lines.RemoveSpanIndicator(indicator);
            }
        }

        /// <summary>
        /// Removes the specified indicator from the layer.
        /// </summary>
        /// <param name="indicator">The <see cref="SpanIndicator"/> to remove.</param>
        public void Remove(SpanIndicator indicator) {
            // The search is done by end offset, and both the found index and the next one are
            // checked, because of how BinarySearch positions a range. An indicator found at
            // neither index is silently not removed.
            int index = BinarySearch(indicator.TextRange.EndOffset);
            if ((index >= 0) && (index < this.Count)) {
                if (this[index] == indicator) RemoveAt(index);
                else if ((index + 1 < this.Count) && (this[index + 1] == indicator)) RemoveAt(index + 1);
            }
        }

        /// <summary>
        /// Removes the <see cref="SpanIndicator"/> at the specified index from the layer.
        /// </summary>
        /// <param name="index">Index of the <see cref="SpanIndicator"/> to remove.</param>
        public void RemoveAt(int index) {
            // Removal steps follow the same order as Clear: adjust the count, unhook from the
            // lines, remove from the list, raise the event, and detach last so that handlers still
            // see the layer.
            SpanIndicator indicator = this[index];
            if (indicator.HasFontChange) fontChangeIndicatorCount--;
            document.Lines.RemoveSpanIndicator(indicator);
            this.RemoveAtInternal(index);

            document.OnIndicatorRemoved(new IndicatorEventArgs(indicator));
            indicator.SetLayer(null);
            document.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.InvalidatePaint));
        }

        /// <summary>
        /// Gets the collection element at a specific index.
        /// </summary>
        /// <value>The element at a specific index</value>
        public SpanIndicator this[int index] {
            get { return (SpanIndicator)this.GetTextRange(index); }
        }

        /// <summary>
        /// Only the owning collection sets the document; a null value unbinds the layer, and after
        /// that Add throws.
        /// </summary>
        internal void SetDocument(Document value) {
            document      = value;
        }

        /// <summary>
        /// Gets or sets the currently visibility.
        /// </summary>
        public bool Visible {
            get => visible;
            set => visible = value;
        }
    }
}
