namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a Document line.
	/// </summary>
	public class DocumentLine : ITextRange {
		
		/// <summary>
		/// A DocumentLine is a snapshot taken from its collection; it holds only the index and
		/// start offset, and every per-line setting lives in the collection keyed by that index.
		/// </summary>
		private DocumentLineCollection documentLines;		// Reference to the owning list
		private int index;									// Document line index
		private DocumentLineLineIndicatorCollection lineIndicators;
															// Line indicators assigned to the document line
		private DocumentLineSpanIndicatorCollection spanIndicators;
															// Span indicators assigned to the document line
		private int startOffset;							// Document start offset
		/// <summary>
		/// Copied from the collection at construction; Validate compares it so a line object
		/// created before any line insert or removal throws instead of reporting stale offsets.
		/// </summary>
		private int version;								// Version of the document line collection at the time of creation.

		/// <summary>
		/// Slots into the collection's per-line data list; each constant names one Hashtable, and
		/// DataCount must equal the number of tables Clear inserts.
		/// </summary>
		internal const int TagDataIndex = 0; 
		internal const int BackColorDataIndex = 1; 
		internal const int SpanIndicatorArrayDataIndex = 2; 
		internal const int BorderTopColorDataIndex = 3; 
		internal const int BorderBottomColorDataIndex = 4; 
		internal const int SelectionMarginMarkColorDataIndex = 5; 
		internal const int CustomLineNumberDataIndex = 6; 
		internal const int DataCount = 7;

		/// <summary>
		/// Returns the <see cref="TextRange"/> this <see cref="DocumentLine"/> represents.
		/// </summary>
		TextRange ITextRange.TextRange {
			get {
				return this.TextRange;
			}
			set {
				// A line's range follows from the document text, so it can only be changed by
				// editing the text.
				throw new System.NotSupportedException();
			}
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="DocumentLine"/> class.
		/// </summary>
		/// <param name="documentLines">The owning <see cref="DocumentLineCollection"/>.</param>
		/// <param name="index">The line index.</param>
		/// <param name="startOffset">The start offset.</param>
		internal DocumentLine(DocumentLineCollection documentLines, int index, int startOffset) {
			this.documentLines = documentLines;
			this.index         = index;
			this.startOffset   = startOffset;
			// Any later Insert or RemoveAtInternal on the collection bumps its version and makes
			// this instance throw on Index, StartOffset and EndOffset.
			this.version       = documentLines.version;
		}
		
		/// <summary>
		/// Gets a reference to the associated <see cref="Document"/> object.
		/// </summary>
		/// <value>A reference to the associated <see cref="Document"/> object.</value>
		internal Document Document {
			get {
				return documentLines.Document;
			}
		}
		
		/// <summary>
		/// No validation here, so the result is relative to the start offset captured at creation
		/// even if the document has since changed.
		/// </summary>
		internal int GetRelativeCharacterIndex(int offset) {
			return offset - startOffset;
		}
		
		/// <summary>
		/// Validates the version of the <see cref="DocumentLine"/> against the version of the owning <see cref="DocumentLineCollection"/>.
		/// </summary>
		private void Validate() {
			// Only line count changes bump the version; edits inside a line that shift later
			// offsets through IncrementOffsets do not, so StartOffset can still be stale without
			// this check failing.
			if (this.version != this.documentLines.version) 
				throw new System.InvalidOperationException("The DocumentLine is no longer in sync with the Document since changes have made since the DocumentLine was allocated.  Please create a new instance of the DocumentLine.");
		}

		/// <summary>
		/// Gets or sets the background color of the document line.
		/// </summary>
		/// <value>The background color of the document line.</value>
		/// <remarks>Set this property to <see cref="Color.Empty"/> to use the default background color.</remarks>
		/// <seealso cref="DocumentLineCollection.GetColorLineData"/>
		/// <seealso cref="DocumentLineCollection.SetColorLineData"/>
		public System.Drawing.Color BackColor {
			get { 
				return documentLines.GetColorLineData(Index, BackColorDataIndex);
			}
			set {
				// Color.Empty removes the stored entry rather than storing it, so reading back an
				// unset line and a cleared line both give Color.Empty.
				documentLines.SetColorLineData(Index, BackColorDataIndex, value);
				Document.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.InvalidatePaint));
			}
		}

		/// <summary>
		/// Gets or sets the bottom border color for the document line.
		/// </summary>
		/// <value>The bottom border color for the document line.</value>
		/// <remarks>Set this property to <see cref="Color.Empty"/> to use no color.</remarks>
		/// <seealso cref="DocumentLineCollection.GetColorLineData"/>
		/// <seealso cref="DocumentLineCollection.SetColorLineData"/>
		/// <seealso cref="BorderTopColor"/>
		/// <seealso cref="BorderColor"/>
		public System.Drawing.Color BorderBottomColor {
			get { 
				return documentLines.GetColorLineData(Index, BorderBottomColorDataIndex);
			}
			set {
				documentLines.SetColorLineData(Index, BorderBottomColorDataIndex, value);
				Document.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.InvalidatePaint));
			}
		}

		/// <summary>
		/// Gets or sets a consistent border color for all sides of the document line.
		/// </summary>
		/// <value>A consistent border color for all sides of the document line.</value>
		/// <remarks>
		/// If the top border color and the bottom border color do not match, this property will always be <see cref="Color.Empty"/>.
		/// Setting the property will set the border color for all the individual sides.  Set this property to <see cref="Color.Empty"/> to use no color.
		/// </remarks>
		/// <seealso cref="BorderTopColor"/>
		/// <seealso cref="BorderBottomColor"/>
		public System.Drawing.Color BorderColor {
			get { 
				System.Drawing.Color top = BorderTopColor;
				System.Drawing.Color bottom = BorderBottomColor;
				// Reads each side separately; for example a red top and an empty bottom give
				// Color.Empty here even though one border is drawn.
				return (top == bottom) ? top : System.Drawing.Color.Empty;
			}
			set {
				// Both sides are written before the single repaint request so listeners repaint
				// once.
				documentLines.SetColorLineData(Index, BorderTopColorDataIndex, value);
				documentLines.SetColorLineData(Index, BorderBottomColorDataIndex, value);
				Document.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.InvalidatePaint));
			}
		}

		/// <summary>
		/// Gets or sets the top border color for the document line.
		/// </summary>
		/// <value>The top border color for the document line.</value>
		/// <remarks>Set this property to <see cref="Color.Empty"/> to use no color.</remarks>
		/// <seealso cref="DocumentLineCollection.GetColorLineData"/>
		/// <seealso cref="DocumentLineCollection.SetColorLineData"/>
		/// <seealso cref="BorderBottomColor"/>
		/// <seealso cref="BorderColor"/>
		public System.Drawing.Color BorderTopColor {
			get { 
				return documentLines.GetColorLineData(Index, BorderTopColorDataIndex);
			}
			set {
				documentLines.SetColorLineData(Index, BorderTopColorDataIndex, value);
				Document.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.InvalidatePaint));
			}
		}

		/// <summary>
		/// Determines if the document line contains the specified offset.
		/// </summary>
		/// <param name="offset">The offset to check.</param>
		/// <returns>Whether the document line contains the offset.</returns>
		public bool Contains(int offset) {
			// End offset is exclusive, so the offset just past the last character (where the line
			// terminator sits) is not contained; IsLineEnd covers that position.
			return ((offset >= startOffset) && (offset < this.EndOffset));
		}

		/// <summary>
		/// Gets or sets a custom line number string to be used when displaying a line number for the line.
		/// </summary>
		/// <value>A string to use as a line number.</value>
		/// <remarks>
		/// <para>This property is useful, for example, when performing collapsing and expanding on a set of code and will help maintain a specific numbering system in the margin.</para>
		/// <para>
		/// For example, say you need to hide 20 consecutive lines.  Setting the CustomLineNumber for the line immediately preceding the first line to be hidden to "21-40" will 
		/// make it look as if those 20 lines still exist.  It is also be similar to what Microsoft Word does for its line numbering.
		/// </para>
		/// </remarks>
		public string CustomLineNumber {
			get {
				return documentLines.GetObjectLineData(Index, CustomLineNumberDataIndex) as string;
			}
			set {
				// Unlike the colour setters this raises no repaint, so the margin shows a new
				// value only on the next paint triggered elsewhere.
				documentLines.SetObjectLineData(Index, CustomLineNumberDataIndex, value);
			}
		}

		/// <summary>
		/// Gets the ending offset for the document line.
		/// </summary>
		/// <value>The ending offset for the document line.</value>
		public int EndOffset {
			get {
				Validate();
				// Length excludes the line terminator, so this is the offset of the terminator, or
				// the document length on the last line.
				return startOffset + Length;
			}
		}

		/// <summary>
		/// Returns a collection of all <see cref="Indicator"/> instances assigned to this <see cref="DocumentLine"/>.
		/// </summary>
		/// <returns>A collection of <see cref="Indicator"/> instances.</returns>
		public Indicator[] GetAllIndicators() {
			// Combine indicators into a single array
			Indicator[] indicators = new Indicator[SpanIndicators.Count + LineIndicators.Count];
			// The two collections are copied back to back: span indicators first, then line
			// indicators, before the sort reorders them.
			if (SpanIndicators.Count > 0)
				SpanIndicators.CopyTo(indicators, 0);
			if (LineIndicators.Count > 0)
				LineIndicators.CopyTo(indicators, SpanIndicators.Count);
				
			// Sort the indicators by highest display priority
			System.Array.Sort(indicators, new Indicator.IndicatorDisplayPriorityComparer());
			
			return indicators;
		}

		/// <summary>
		/// Returns a collection of all visible <see cref="Indicator"/> instances assigned to this <see cref="DocumentLine"/>.
		/// </summary>
		/// <returns>A collection of <see cref="Indicator"/> instances.</returns>
		public Indicator[] GetAllVisibleIndicators() {
			// Early exit avoids allocating the list and comparer for the common case of a line
			// with no indicators.
			if (SpanIndicators.Count + LineIndicators.Count == 0)
				return new Indicator[0];

			// Combine span indicators into a single array
			System.Collections.ArrayList indicators = new System.Collections.ArrayList();
			foreach (SpanIndicator spanIndicator in SpanIndicators) {
				// Span indicators with no layer are treated as hidden; line indicators are always
				// included without a visibility test.
				if ((spanIndicator.Layer != null) && spanIndicator.Layer.Visible)
					indicators.Add(spanIndicator);
			}

			// Combine span and line indicators into a single array
			if (LineIndicators.Count > 0)
				indicators.AddRange(LineIndicators);
				
			// Sort the indicators by highest display priority
			indicators.Sort(new Indicator.IndicatorDisplayPriorityComparer());
			
			return (Indicator[])indicators.ToArray(typeof(Indicator));
		}
		
		/// <summary>
		/// Gets the amount of indent for the line.
		/// </summary>
		/// <value>The amount of indent for the line.</value>
		public int IndentAmount {
			get {
				// Uses the captured startOffset directly; only EndOffset validates the version.
				return StringUtils.GetIndentAmount(Document, new TextRange(startOffset, this.EndOffset));
			}
		}
		
		/// <summary>
		/// Gets the document line index.
		/// </summary>
		/// <value>The document line index.</value>
		public int Index {
			get {
				Validate();
				return index;
			}
		}

		/// <summary>
		/// Determines if the specified offset is at the end of the document line (not including line terminators).
		/// </summary>
		/// <param name="offset">The offset to check.</param>
		/// <returns>Whether the offset is at the end of the document line.</returns>
		public bool IsLineEnd(int offset) {
			return EndOffset == offset;
		}

		/// <summary>
		/// Determines if the specified offset is at the beginning of the document line (not counting indentation).
		/// </summary>
		/// <param name="offset">The offset to check.</param>
		/// <returns>Whether the offset is at the beginning of the document line.</returns>
		public bool IsLineStart(int offset) {
			return StartOffset == offset;
		}
		
		/// <summary>
		/// Gets the text length.
		/// </summary>
		/// <value>The text length.</value>
		public int Length {
			get {
				// Goes through Index, so reading Length on a stale line throws.
				return documentLines.GetLineLength(Index);
			}
		}

		/// <summary>
		/// Gets the indicators assigned to the line.
		/// </summary>
		/// <value>A collection of <see cref="Indicator"/> instances.</value>
		public DocumentLineLineIndicatorCollection LineIndicators {
			get {
				// Created lazily; because each indexer access makes a new DocumentLine, this
				// collection is per instance and not shared between line objects for the same
				// line.
				if (lineIndicators == null)
					lineIndicators = new DocumentLineLineIndicatorCollection(this);
				return lineIndicators;
			}
		}

		/// <summary>
		/// Gets or sets the selection margin mark background color of the document line.
		/// </summary>
		/// <value>The selection margin mark background color of the document line.</value>
		/// <remarks>Set this property to <see cref="Color.Empty"/> or <see cref="Color.Transparent"/> to use the no color.</remarks>
		/// <seealso cref="DocumentLineCollection.GetColorLineData"/>
		/// <seealso cref="DocumentLineCollection.SetColorLineData"/>
		public System.Drawing.Color SelectionMarginMarkColor {
			get { 
				return documentLines.GetColorLineData(Index, SelectionMarginMarkColorDataIndex);
			}
			set {
				documentLines.SetColorLineData(Index, SelectionMarginMarkColorDataIndex, value);
				Document.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.InvalidatePaint));
			}
		}

		/// <summary>
		/// Gets the span indicators assigned to the line.
		/// </summary>
		/// <value>A collection of <see cref="Indicator"/> instances.</value>
		public DocumentLineSpanIndicatorCollection SpanIndicators {
			get {
				if (spanIndicators == null)
					spanIndicators = new DocumentLineSpanIndicatorCollection(this);
				return spanIndicators;
			}
		}
		
		/// <summary>
		/// Gets the document offset of the beginning of the line.
		/// </summary>
		/// <value>The document offset of the beginning of the line.</value>
		public int StartOffset {
			get {
				Validate();
				return startOffset;
			}
		}

		/// <summary>
		/// Gets or sets the number of tab stops for indentation.
		/// </summary>
		/// <value>The number of tab stops for indentation.</value>
		/// <remarks>
		/// <para>A tab stop represents a tab character.</para>
		/// <para>
		/// If the <see cref="Document.AutoConvertTabsToSpaces"/> property is <c>true</c>, then spaces will be used instead of tab characters.
		/// </para>
		/// </remarks>
		public int TabStopLevel {
			get {
				// For example with TabSize 4, a level of 2 is written as eight spaces when
				// AutoConvertTabsToSpaces is set, otherwise as two tab characters.
				return StringUtils.GetTabStopLevel(Document, new TextRange(startOffset, this.EndOffset));
			}
			set {
				// Get the full line indentation
				int indentationEndOffset = StringUtils.FindFirstNonIndentationCharacterOnLine(Document, startOffset);
				
				// Build the indentation characters
				string indentationChars = (Document.AutoConvertTabsToSpaces ? new string(' ', Document.TabSize * value) : new string('\t', value));
				
				// Replace the existing indentation
				Document.ReplaceText(DocumentModificationType.AutoIndent, startOffset, indentationEndOffset - startOffset, indentationChars, DocumentModificationOptions.RetainSelection);
			}
		}

		/// <summary>
		/// Gets or sets a customization value containing line state data.
		/// </summary>
		/// <value>A customization value containing line state data.</value>
		public object Tag {
			get {
				return documentLines.GetObjectLineData(Index, TagDataIndex);
			}
			set {
				documentLines.SetObjectLineData(Index, TagDataIndex, value);
			}
		}

		/// <summary>
		/// Gets or sets the text for the document line (not including line terminator).
		/// </summary>
		/// <value>The text for the document line (not including line terminator).</value>
		public string Text {
			get {
				return Document.GetSubstring(startOffset, this.Length, LineTerminator.Newline);
			}
			set {
				// After this call the line count may change, so this instance can become stale and
				// should not be reused.
				Document.ReplaceText(DocumentModificationType.Typing, startOffset, this.Length, value);
			}
		}
		
		/// <summary>
		/// Gets the document line's <see cref="TextRange"/>.
		/// </summary>
		/// <value>The document line's <see cref="TextRange"/>.</value>
		public TextRange TextRange {
			get {
				return new TextRange(startOffset, this.EndOffset);
			}
		}

		/// <summary>
		/// Trims all trailing white space from the document line.
		/// </summary>
		public void TrimTrailingWhitespace() {
			// The original length is kept so the trimmed range runs from the new text end to the
			// old one, for example text "ab  " gives the two-character range after "ab".
			string text = this.Text;
			int length = text.Length;
			if (StringUtils.TrimTrailingWhitespace(ref text)) {
				TextRange textRange = new TextRange(this.StartOffset + text.Length, this.StartOffset + length);
				// Read-only ranges are left untouched rather than raising an error.
				if (!documentLines.Document.IsTextRangeReadOnly(textRange))
					documentLines.Document.DeleteText(DocumentModificationType.TrimTrailingWhitespace, textRange.StartOffset, textRange.Length, DocumentModificationOptions.RetainSelection);
			}
		}

	}
}
