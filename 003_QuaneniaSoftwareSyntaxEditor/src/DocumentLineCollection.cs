using System.Collections;
using System.Diagnostics;
using System.Drawing;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Represents a collection of <see cref="DocumentLine"/> objects.
	/// </summary>
	public class DocumentLineCollection : System.Collections.ICollection {
		
		/// <summary>
		/// Owned by a single Document; GetLineLength and IndexOf rely on its Length for the last
		/// line.
		/// </summary>
		private Document document;							// The parent document
		/// <summary>
		/// Sorted ascending line start offsets; entry i is where line i begins, and there is always
		/// at least one entry after Clear.
		/// </summary>
		private IntegerList documentLineOffsets;			// List of document line offsets
		/// <summary>
		/// One Hashtable per DocumentLine data slot, each keyed by the line's data ID.
		/// </summary>
		private ArrayList documentLineData;					// List of document line data lists; [0,x] is for tags and [1,x] is for line back colors
		/// <summary>
		/// Parallel to documentLineOffsets; InvalidDocumentLineDataID marks a line that has never
		/// had data assigned, so lines without data cost no table entries.
		/// </summary>
		private IntegerList documentLineDataIDs;			// List of line indexes to data IDs
		private int nextDocumentLineDataID;					// Next document line data index
		/// <summary>
		/// Bumped with wraparound on every line insert or removal; DocumentLine and the enumerator
		/// compare it to detect a changed line count.
		/// </summary>
		internal int version;								// Change tracker

		/// <summary>
		/// Reserved as the "no data" marker; ID allocation skips it, and it is also the starting
		/// point so the first ID handed out is one above it.
		/// </summary>
		private const int InvalidDocumentLineDataID = -32768;

		/// <summary>
		/// A private inner enumerator class for enumerating document lines.
		/// </summary>
		internal class DocumentLineCollectionEnumerator : IEnumerator {
			private DocumentLineCollection documentLines;
			private int index;
			private int version;

			/// <summary>
			/// Initializes a new instance of the <see cref="DocumentLineCollectionEnumerator"/> class
			/// </summary>
			/// <param name="documentLines">The owning <see cref="DocumentLineCollection"/>.</param>
			internal DocumentLineCollectionEnumerator(DocumentLineCollection documentLines) {
				this.documentLines = documentLines;
				this.index = -1;
				this.version = documentLines.version;
			}

			/// <summary>
			/// Gets the current element.
			/// </summary>
			/// <value>The current element.</value>
			public object Current {
				get {
					if (this.index == -1)
						throw new System.InvalidOperationException("The enumeration has not been started.");
					else if (this.index >= documentLines.documentLineOffsets.Count)
						throw new System.InvalidOperationException("The enumeration has ended.");
					// The indexer creates a new DocumentLine each time, so Current returns a
					// different object on every read.
					return documentLines[this.index];
				}
			}

			/// <summary>
			/// Advances the enumerator to the next element in the collection.
			/// </summary>
			/// <returns><c>true</c> if the enumerator was successfully advanced to the next element; <c>false</c> if the enumerator has passed the end of the collection.</returns>
			public bool MoveNext() {
				// Only line count changes are detected; offset shifts during enumeration go
				// unnoticed.
				if (this.version != documentLines.version)
					throw new System.InvalidOperationException("The enumeration call has failed since the collection has been modified.");
				
				if (this.index < documentLines.documentLineOffsets.Count - 1) {
					this.index++;
					return true;
				}
				else {
					// Parking the index at Count makes Current throw "ended" instead of returning
					// the last line again.
					this.index = documentLines.documentLineOffsets.Count;
					return false;
				}
			}

			/// <summary>
			/// Sets the enumerator to its initial position, which is before the first element in the collection.
			/// </summary>
			public void Reset() {
				if (this.version != documentLines.version)
					throw new System.InvalidOperationException("The enumeration call has failed since the collection has been modified.");
	 
				this.index = -1;
			}
			
		}
		
		#region DocumentLineCollection
		/// <overloads>Initializes a new instance of the <see cref="DocumentLineCollection"/> class.</overloads>
		/// <summary>
		/// Initializes a new instance of the <see cref="DocumentLineCollection"/> class for the specified owner.
		/// </summary>
		/// <param name="document">The owning document.</param>
		internal DocumentLineCollection(Document document) {
			this.document = document;
			
			// Clear also inserts line 0 at offset 0, so a new collection represents an empty
			// document with one line.
			Clear();
		}
		#endregion

		#region CopyTo
		/// <summary>
		/// Copying the <see cref="DocumentLineCollection"/> to an array is not supported.
		/// </summary>
		/// <param name="array">The one-dimensional <see cref="System.Array"/> that is the destination of the elements copied from <see cref="DocumentLineCollection"/>. The <see cref="System.Array"/> must have zero-based indexing.</param>
		/// <param name="index">The zero-based index in array at which copying begins.</param>
		void ICollection.CopyTo(System.Array array, int index) {
			// Elements are built on demand from offsets, so there is no stored array to copy.
			throw new System.NotSupportedException();
		}
		#endregion

		#region IsSynchronized
		/// <summary>
		/// Gets a value indicating whether access to the <see cref="DocumentLineCollection"/> is synchronized (thread-safe).
		/// </summary>
		/// <value><c>true</c> if access to the <see cref="DocumentLineCollection"/> is synchronized (thread-safe); otherwise, <c>false</c>.</value>
		bool ICollection.IsSynchronized {
			get {
				return false;
			}
		}
		#endregion

		#region SyncRoot
		/// <summary>
		/// Gets an object that can be used to synchronize access to the <see cref="DocumentLineCollection"/>.
		/// </summary>
		/// <value>An object that can be used to synchronize access to the <see cref="DocumentLineCollection"/>.</value>
		object ICollection.SyncRoot {
			get {
				// Returns null, so callers cannot lock on SyncRoot; any synchronization must be
				// arranged outside.
				return null;
			}
		}
		#endregion
		
		#region Methods
		/// <summary>
		/// Adds a line span <see cref="Indicator"/> to the <see cref="DocumentLineCollection"/>.
		/// </summary>
		/// <param name="indicator">The indicator to add.</param>
		internal void AddSpanIndicator(SpanIndicator indicator) {
			// Every line the indicator touches gets its own copy of the array, so each line's data
			// table holds a sorted, per-line array.
			QuaneniaSoftware.Drawing.Range indexRange = GetIndexRangeForTextRange(indicator.TextRange);
			for (int i = indexRange.Min; i <= indexRange.Max; i++) {
				
				SpanIndicator[] spanIndicators = GetObjectLineData(i, DocumentLine.SpanIndicatorArrayDataIndex) as SpanIndicator[];
				// A new array is built rather than appending in place so arrays already handed out
				// are not altered.
				SpanIndicator[] newSpanIndiators = new SpanIndicator[spanIndicators != null ? spanIndicators.Length + 1 : 1];
				if (spanIndicators != null)
					System.Array.Copy(spanIndicators, newSpanIndiators, spanIndicators.Length);
				newSpanIndiators[newSpanIndiators.Length - 1] = indicator;
				System.Array.Sort(newSpanIndiators, new Indicator.IndicatorDisplayPriorityComparer());
				
				SetObjectLineData(i, DocumentLine.SpanIndicatorArrayDataIndex, newSpanIndiators);
			}
		}
		
		/// <summary>
		/// Removes all elements from the array list.
		/// </summary>
		internal void Clear() {
			// Replacing the lists drops all line data and restarts ID allocation.
			this.documentLineOffsets = new IntegerList(50);
			this.documentLineDataIDs = new IntegerList(50);
			this.documentLineData = new ArrayList(DocumentLine.DataCount);
			this.nextDocumentLineDataID = InvalidDocumentLineDataID;
			// Insertion order must match the DataIndex constants in DocumentLine, because slots
			// are addressed by position.
			this.documentLineData.Insert(DocumentLine.TagDataIndex, new Hashtable());
			this.documentLineData.Insert(DocumentLine.BackColorDataIndex, new Hashtable());
			this.documentLineData.Insert(DocumentLine.SpanIndicatorArrayDataIndex, new Hashtable());
			this.documentLineData.Insert(DocumentLine.BorderTopColorDataIndex, new Hashtable());
			this.documentLineData.Insert(DocumentLine.BorderBottomColorDataIndex, new Hashtable());
			this.documentLineData.Insert(DocumentLine.SelectionMarginMarkColorDataIndex, new Hashtable());
			this.documentLineData.Insert(DocumentLine.CustomLineNumberDataIndex, new Hashtable());
			// Goes through Insert so the version is bumped and any existing DocumentLine instances
			// become invalid.
			this.Insert(0, 0);
		}

		/// <summary>
		/// Gets a color value assigned to the document line.
		/// </summary>
		/// <param name="index">The document line index.</param>
		/// <param name="dataIndex">The offset in the data array to use.</param>
		/// <returns>A color value.</returns>
		internal Color GetColorLineData(int index, int dataIndex) {
			int dataID = documentLineDataIDs[index];
			if (dataID != InvalidDocumentLineDataID) {
				// A missing key means that slot was never set or was cleared for this line, which
				// maps to Color.Empty.
				object data = ((Hashtable)documentLineData[dataIndex])[dataID];
				if (data != null)
					return (Color)data;
			}
			return Color.Empty;
		}
		
		/// <summary>
		/// Returns a copy of the line start offsets.
		/// </summary>
		/// <returns>A copy of the line start offsets.</returns>
		internal int[] GetDocumentLineStartOffsets() {
			return documentLineOffsets.ToArray();
		}
		
		/// <summary>
		/// Gets the document line index range for the specified text range.
		/// </summary>
		/// <param name="textRange">The text range to examine.</param>
		/// <returns>The document line index range for the specified text range.</returns>
		private QuaneniaSoftware.Drawing.Range GetIndexRangeForTextRange(TextRange textRange) {
			// Starts as a single-line range at the line holding the start offset.
			QuaneniaSoftware.Drawing.Range range = new QuaneniaSoftware.Drawing.Range(this.IndexOf(textRange.StartOffset), 0);
			range.Max = range.Min;
			
			// A range ending exactly at the next line's start offset counts that next line as
			// well.
			if ((range.Min < this.Count - 1) && (textRange.EndOffset >= documentLineOffsets[range.Min + 1])) {
				// The second-last line case is handled directly because there is no Min + 2 entry
				// to compare against.
				if (range.Min == this.Count - 2) {
					range.Max = range.Min + 1;
				}
				else {
					// The common one-line-further case avoids a second binary search.
					if (textRange.EndOffset < documentLineOffsets[range.Min + 2])
						range.Max = range.Min + 1;
					else
						range.Max = IndexOf(textRange.EndOffset);
				}
			}

			return range;
		}

		/// <summary>
		/// Gets the document line length.
		/// </summary>
		/// <param name="index">The document line index.</param>
		/// <returns>The document line length.</returns>
		internal int GetLineLength(int index) {
			if (index < documentLineOffsets.Count - 1)
				// Not last line
				return (documentLineOffsets[index + 1] - documentLineOffsets[index] - 1);
			else if (index == documentLineOffsets.Count - 1)
				// Last line
				return (document.Length - documentLineOffsets[index]);
			else
				// Invalid index
				return 0;
		}
		
		/// <summary>
		/// Returns the line end offset (not including the line terminator).
		/// </summary>
		/// <param name="index">The document line index.</param>
		/// <returns>The line end offset (not including the line terminator).</returns>
		internal int GetLineEndOffset(int index) {
			if (index < documentLineOffsets.Count - 1)
				return documentLineOffsets[index + 1] - 1;
			else 
				return document.Length;
		}

		/// <summary>
		/// Returns the line start offset (not including indentation).
		/// </summary>
		/// <param name="index">The document line index.</param>
		/// <returns>The line start offset (not including indentation).</returns>
		internal int GetLineStartOffset(int index) {
			// An index past the last line maps to the document end instead of throwing.
			if (index < documentLineOffsets.Count)
				return documentLineOffsets[index];
			else
				return document.Length;
		}

		/// <summary>
		/// Gets the custom object data for the specified index and data offset.
		/// </summary>
		/// <param name="index">The index of the line to retrieve data for.</param>
		/// <param name="dataIndex">The offset in the data array to use.</param>
		/// <returns>The custom object data.</returns>
		internal object GetObjectLineData(int index, int dataIndex) {
			int dataID = documentLineDataIDs[index];
			if (dataID != InvalidDocumentLineDataID)
				return ((Hashtable)documentLineData[dataIndex])[dataID];
			else
				return null;
		}
		
		/// <summary>
		/// Increments the document line offsets starting at the specified index.
		/// </summary>
		/// <param name="startIndex">The index of the first line to affect.</param>
		/// <param name="offsetDelta">The amount to increments the offsets.</param>
		internal void IncrementOffsets(int startIndex, int offsetDelta) {
			// Shifts offsets without bumping the version, so existing DocumentLine instances keep
			// their old start offsets but still validate.
			documentLineOffsets.Increment(startIndex, offsetDelta);
		}
		
		/// <summary>
		/// Inserts the document line start offset at the specified index.
		/// </summary>
		/// <param name="index">The index where the start offset should be inserted.</param>
		/// <param name="startOffset">The document line start offset.</param>
		internal void Insert(int index, int startOffset) {
			documentLineOffsets.Insert(index, startOffset);
			documentLineDataIDs.Insert(index, InvalidDocumentLineDataID);
			// Wraps from int.MaxValue to int.MinValue instead of overflowing.
			version = (version == int.MaxValue ? int.MinValue : version + 1);
		}

		/// <summary>
		/// Prints the document line offsets to the back-end Trace log.
		/// </summary>
		internal void PrintDocumentLineOffsets() {
			for (int i = 0; i < documentLineOffsets.Count; i++)
				System.Diagnostics.Trace.WriteLine(string.Format("Document line {0} starts at {1}.", i, documentLineOffsets[i]));
		}
		
		/// <summary>
		/// Prints the span indicators to the back-end Trace log.
		/// </summary>
		internal void PrintSpanIndicators() {
			// Each line read here goes through the enumerator, which throws if lines are inserted
			// or removed during the loop.
			foreach (DocumentLine line in this) {
				DocumentLineSpanIndicatorCollection spanIndicators = line.SpanIndicators;
				for (int i = 0; i < spanIndicators.Count; i++)
					System.Diagnostics.Trace.WriteLine(string.Format("Document line {0}, span indicator {1}: Name={2}", line.Index, i, spanIndicators[i].Name));
			}
		}

		/// <summary>
		/// Removes the document line data at the specified index.
		/// </summary>
		/// <param name="index">The index of the line to remove.</param>
		internal void RemoveAtInternal(int index) {
			// Data is removed from every slot table before the ID entry itself, so no table keeps
			// an entry for an ID no line refers to.
			int dataID = documentLineDataIDs[index];
			if (dataID != InvalidDocumentLineDataID) {
				foreach (Hashtable hashTable in this.documentLineData) {
					if (hashTable.ContainsKey(dataID))
						hashTable.Remove(dataID);
				}
			}
			documentLineOffsets.RemoveAt(index);
			documentLineDataIDs.RemoveAt(index);
			// Bumped after removal so all outstanding DocumentLine instances and enumerators are
			// invalidated.
			version = (version == int.MaxValue ? int.MinValue : version + 1);
		}

		/// <summary>
		/// Removes a line span <see cref="Indicator"/> from the <see cref="DocumentLineCollection"/>.
		/// </summary>
		/// <param name="indicator">The indicator to remove.</param>
		internal void RemoveSpanIndicator(SpanIndicator indicator) {
			// Must be called while the indicator's text range still maps to the same lines it did
			// on add, or some lines keep a reference to it.
			QuaneniaSoftware.Drawing.Range indexRange = GetIndexRangeForTextRange(indicator.TextRange);
			for (int i = indexRange.Min; i <= indexRange.Max; i++) {
				
				SpanIndicator[] spanIndicators = GetObjectLineData(i, DocumentLine.SpanIndicatorArrayDataIndex) as SpanIndicator[];
				if (spanIndicators != null) {
					int spanIndicatorIndex = System.Array.IndexOf(spanIndicators, indicator);
					if (spanIndicatorIndex != -1) {
						// The slot is cleared to null rather than left as an empty array, so
						// readers see no data for the line.
						if (spanIndicators.Length == 1) {
							SetObjectLineData(i, DocumentLine.SpanIndicatorArrayDataIndex, null);
						} else {
							SpanIndicator[] newSpanIndiators = new SpanIndicator[spanIndicators.Length - 1];
							// Copies the part before and after the removed element; for example
							// removing index 1 of 3 copies element 0, then element 2 into position
							// 1.
							if (spanIndicatorIndex > 0)
								System.Array.Copy(spanIndicators, newSpanIndiators, spanIndicatorIndex);
							if (spanIndicatorIndex < spanIndicators.Length - 1)
								System.Array.Copy(spanIndicators, spanIndicatorIndex + 1, newSpanIndiators, spanIndicatorIndex, spanIndicators.Length - spanIndicatorIndex - 1);
							SetObjectLineData(i, DocumentLine.SpanIndicatorArrayDataIndex, newSpanIndiators);
						}
					}
				}
				
			}
		}

		/// <summary>
		/// Sets a color value assigned to the document line.
		/// </summary>
		/// <param name="index">The index of the line to set the data for.</param>
		/// <param name="dataIndex">The offset in the data array to use.</param>
		/// <param name="value">A color value.</param>
		internal void SetColorLineData(int index, int dataIndex, Color value) {
			// Color.Empty is never stored; it means remove the entry for this slot.
			if (value != Color.Empty) {
				int dataID = documentLineDataIDs[index];
				if (dataID == InvalidDocumentLineDataID) {
					// A line gets one ID shared by all its slots; allocation wraps at int.MaxValue
					// and skips the reserved marker value.
					nextDocumentLineDataID = (nextDocumentLineDataID == int.MaxValue ? int.MinValue : nextDocumentLineDataID + 1);
					if (nextDocumentLineDataID == InvalidDocumentLineDataID)
						nextDocumentLineDataID++;
					dataID = nextDocumentLineDataID;
					documentLineDataIDs[index] = dataID;
				}
				((Hashtable)documentLineData[dataIndex])[dataID] = value;
			}
			else {
				int dataID = documentLineDataIDs[index];
				// Clearing a slot leaves the line's data ID assigned even when every slot is now
				// empty.
				if (dataID != InvalidDocumentLineDataID) {
					Hashtable hashTable = (Hashtable)documentLineData[dataIndex];
					if (hashTable.ContainsKey(dataID))
						hashTable.Remove(dataID);
				}
			}
		}

		/// <summary>
		/// Sets the custom object data at the specified index.
		/// </summary>
		/// <param name="index">The index of the line to set the data for.</param>
		/// <param name="dataIndex">The offset in the data array to use.</param>
		/// <param name="value">The custom object data.</param>
		internal void SetObjectLineData(int index, int dataIndex, object value) {
			// Null is never stored; it means remove the entry for this slot, matching
			// SetColorLineData.
			if (value != null) {
				int dataID = documentLineDataIDs[index];
				if (dataID == InvalidDocumentLineDataID) {
					nextDocumentLineDataID = (nextDocumentLineDataID == int.MaxValue ? int.MinValue : nextDocumentLineDataID + 1);
					if (nextDocumentLineDataID == InvalidDocumentLineDataID)
						nextDocumentLineDataID++;
					dataID = nextDocumentLineDataID;
					documentLineDataIDs[index] = dataID;
				}
				((Hashtable)documentLineData[dataIndex])[dataID] = value;
			}
			else {
				int dataID = documentLineDataIDs[index];
				if (dataID != InvalidDocumentLineDataID) {
					Hashtable hashTable = (Hashtable)documentLineData[dataIndex];
					if (hashTable.ContainsKey(dataID))
						hashTable.Remove(dataID);
				}
			}
		}

		/// <summary>
		/// Sets the document start offset at the specified index.
		/// </summary>
		/// <param name="index">The index of the line to set the start offset for.</param>
		/// <param name="startOffset">The document line start offset.</param>
		internal void SetStartOffset(int index, int startOffset) {
			// Does not bump the version, since the number of lines is unchanged.
			documentLineOffsets[index] = startOffset;
		}
		#endregion

		#region Properties

		/// <summary>
		/// Gets the number of <see cref="DocumentLine"/> objects contained by this <see cref="DocumentLineCollection"/>.
		/// </summary>
		/// <value>The number of <see cref="DocumentLine"/> objects contained by this <see cref="DocumentLineCollection"/>.</value>
		public int Count {
			get {
				return documentLineOffsets.Count;
			}
		}
		
		/// <summary>
		/// Gets the associated <see cref="Document"/> instance.
		/// </summary>
		/// <value>The associated <see cref="Document"/> instance.</value>
		public Document Document {
			get {
				return document;
			}
		}
		#endregion

		#region GetEnumerator
		/// <summary>
		/// Returns an enumerator that iterates through a collection.
		/// </summary>
		/// <returns>An <see cref="IEnumerator"/> object that can be used to iterate through the collection.</returns>
		public virtual IEnumerator GetEnumerator() {
			return new DocumentLineCollection.DocumentLineCollectionEnumerator(this);
		}
		#endregion

		#region IndexOf
		/// <overloads>Gets or sets <see cref="DocumentLine"/> instances in the <see cref="DocumentLineCollection"/>.</overloads>
		/// <summary>
		/// Gets the document line index for the specified offset.
		/// </summary>
		/// <param name="offset">The offset to examine.</param>
		/// <returns>The document line index.</returns>
		public int IndexOf(int offset) {
			// Clamping keeps an offset before or past the text mapped to the first or last line.
			offset = System.Math.Max(0, System.Math.Min(document.Length, offset));
			// A negative result is the complement of the insertion point, so the line is the one
			// before it; for example offset 7 with starts 0, 6, 12 gives insertion point 2 and
			// line 1.
			int index = documentLineOffsets.BinarySearch(offset);
			if (index >= 0) 
				return index;
			else
				return ~index - 1;
		}
		#endregion

		#region RemoveAt
		/// <summary>
		/// Removes the <see cref="DocumentLine"/> instance at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index of the item to remove.</param>
		/// <returns>Whether the line was removed.</returns>
		public bool RemoveAt(int index) {
			if ((index < 0) || (index >= this.Count))
				return false;

			DocumentLine line = this[index];
			if (index == this.Count - 1) {
				// A document with a single line has no terminator to remove, so only its text is
				// deleted.
				if (index == 0)
					return document.DeleteText(DocumentModificationType.Delete, line.StartOffset, line.Length);
				else
					return document.DeleteText(DocumentModificationType.Delete, line.StartOffset - 1, line.Length + 1);
			}
			else
				return document.DeleteText(DocumentModificationType.Delete, line.StartOffset, line.Length + 1);
		}
		#endregion
		
		/// <overloads>Gets a <see cref="DocumentLine"/> at a specified index.</overloads>
		/// <summary>
		/// Gets the entry at the specified index.
		/// </summary>
		/// <value>The <see cref="DocumentLine"/> instance at the specified index.</value>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is less than zero.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is equal to or greater than <see cref="Count"/>.</exception>
		public DocumentLine this[int index] {
			get {
				if ((index < 0) || (index >= this.documentLineOffsets.Count))
					throw new System.ArgumentOutOfRangeException("index");
				
				// A new line object is built on every call, capturing the current version and
				// start offset.
				return new DocumentLine(this, index, documentLineOffsets[index]);
			}
		}
			
	}
}
