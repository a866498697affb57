using System;
using System.Collections;
using System.Collections.Generic;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a collection of line indicators for a document, keyed by document line index.
	/// </summary>
	public class DocumentLineIndicatorCollection : ICollection {
		/// <summary>
		/// Indicators are kept sorted by DocumentLineIndex; indicators on the same line form a
		/// contiguous run in insertion order.
		/// </summary>
		private Document document;

		private IComparer lineIndicatorComparer;
		private ArrayList list;

		#region Invalidate

		/// <summary>
		/// Forces the indicator margin to be repainted.
		/// </summary>
		private void Invalidate() {
			this.document.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.InvalidateIndicatorMargin));
		}

		#endregion

		#region Constructor

		/// <summary>
		/// Initializes a new instance of the DocumentLineIndicatorCollection class.
		/// </summary>
		/// <param name="document">The Document instance to which this collection is associated.</param>
		internal DocumentLineIndicatorCollection(Document document) {
			this.document = document;
			this.list = new ArrayList();
			this.lineIndicatorComparer = new LineIndicatorComparer();
		}

		#endregion

		#region BinarySearch

		/// <summary>
		/// Performs a binary search for the specified index and returns the index of the first one found.
		/// </summary>
		/// <returns>The index of one of the elements that matches <paramref name="value"/>, if found; otherwise, the bitwise complement of the index where value should be inserted to maintain sorted order.</returns>
		private int BinarySearch(int value) {
			// The comparer compares an indicator's line index against a bare int, so the search
			// value is a line index, not an indicator.
			int index = this.list.BinarySearch(value, this.lineIndicatorComparer);
			if (index >= 0) {
				// Make sure we are not stepping into the middle of a run of indicators
				for (; index > 0; index--) {
					if (((LineIndicator) this.list[index - 1]).DocumentLineIndex != value) break;
				}
			}
			return index;
		}

		#endregion

		#region ArrayContains

		/// <summary>
		/// Determines whether an indicator with the specified name appears in the specified array.
		/// </summary>
		/// <param name="indicators">The LineIndicator array to check.</param>
		/// <param name="name">The name of the indicator to find in the list.</param>
		/// <returns><b>true</b> if an indicator with the specified name appears in the the specified array; otherwise, <b>false</b>.</returns>
		private bool ArrayContainsName(LineIndicator[] indicators, string name) {
			foreach (LineIndicator indicator in indicators) {
				if (indicator.Name == name) return true;
			}
			return false;
		}

		#endregion

		#region NotifyDocumentTextChanged

		/// <summary>
		/// Notifies that the document text has changed.
		/// </summary>
		/// <param name="e">A DocumentModificationEventArgs that contains the event data.</param>
		internal void NotifyDocumentTextChanged(DocumentModificationEventArgs e) {
			// Check for insert
			if (e.Modification.HasFlag(DocumentModificationFlags.Insert) && !e.Modification.StartOffsetIsAtLineTerminator && (e.Modification.LinesInserted > 0)) {
				// Find the first indicator
				int index = this.BinarySearch(e.Modification.StartLineIndex);
				if (index < 0) index = ~index;

				// Determine how many indicators to bump to new document line index
				int lineIndicatorCount = 0;
				int lineIndicatorStart = -1;
				// Collects the run of indicators on the line where the insertion started; the run
				// is contiguous because the list is sorted.
				for (; (index < this.list.Count) && (this[index].DocumentLineIndex == e.Modification.StartLineIndex); index++) {
					if (lineIndicatorStart == -1) lineIndicatorStart = index;
					lineIndicatorCount++;
				}

				// Move indicators to new position
				if (lineIndicatorCount > 0) {
					// Find indicator
					index = this.BinarySearch(e.Modification.InsertionEndLineIndex);
					if (index < 0) index = ~index;

					// Move indicators from old index to new
					while (lineIndicatorCount-- > 0) {
						LineIndicator indicator = this[lineIndicatorStart];
						this.list.RemoveAt(lineIndicatorStart);
						indicator.SetDocumentLineIndex(e.Modification.InsertionEndLineIndex);
						// Inserting at index - 1 accounts for the element already removed ahead of
						// the insertion point.
						this.list.Insert(index - 1, indicator);
					}
				}
			}
		}

		#endregion

		#region NotifyDocumentTextChanging

		/// <summary>
		/// Notifies that the document text is about to change.
		/// </summary>
		/// <param name="e">A DocumentModificationEventArgs that contains the event data.</param>
		internal void NotifyDocumentTextChanging(DocumentModificationEventArgs e) {
			// Check for replacement, i.e. cheaper to delete all and don't have to worry about adjusting lines when text changes
			if (e.Modification.HasFlag(DocumentModificationFlags.TextReplacement) && (e.Document.Length > 0)) {
				this.Clear();
				return;
			}

			// Find the first indicator
			int index = this.BinarySearch(e.Modification.StartLineIndex);
			if (index < 0) index = ~index;

			// Check for delete
			if (e.Modification.HasFlag(DocumentModificationFlags.Delete) && (e.Modification.StartLineIndex != e.Modification.DeletionEndLineIndex)) {
				// Get indicators from the deleted line only
				LineIndicator[] indicators = this.GetIndicatorsForDocumentLine(e.Modification.StartLineIndex);

				// Remove all indicators in the deletion range (the whole lines, not just where the text deleted)
				while (index < this.list.Count) {
					if (this[index].DocumentLineIndex >= e.Modification.DeletionEndLineIndex) break;
					if (this[index].DocumentLineIndex == e.Modification.StartLineIndex) { index++; continue; }
					this.RemoveAt(index);
				}

				// Indicators on the deletion end line survive by moving up to the start line,
				// unless an indicator of the same name was already there, in which case the moved
				// one is dropped to avoid a duplicate.
				while (index < this.list.Count) {
					if (this[index].DocumentLineIndex > e.Modification.DeletionEndLineIndex) break;

					// Restore single-line indicators
					if ((e.Modification.LinesDeleted > 0) && (e.Modification.LinesInserted == 0)) {
						if (this.ArrayContainsName(indicators, this[index].Name))
							this.RemoveAt(index);
						else {
							this[index].SetDocumentLineIndex(e.Modification.StartLineIndex);
							index++;
						}
					}
					else index++;
				}
			}

			// Adjust positions for all other indicators
			while (index < this.list.Count) {
				if (this[index].DocumentLineIndex > e.Modification.StartLineIndex)
					this[index].SetDocumentLineIndex(this[index].DocumentLineIndex + e.Modification.LinesDelta);
				index++;
			}
		}

		#endregion

		#region Add

		/// <summary>
		/// Adds the specified indicator to the collection.
		/// </summary>
		/// <param name="indicator">The indicator to add.</param>
		/// <param name="documentLineIndex">The line index of the document line with which to associate the indicator.</param>
		/// <returns>The specified indicator.</returns>
		public LineIndicator Add(LineIndicator indicator, int documentLineIndex) {
			// An indicator can belong to only one collection; its line index doubles as the bound
			// flag.
			if (indicator.IsBound) throw new ArgumentException("The indicator is already bound to a document.  Please either remove it from its existing binding or create a new indicator.");

			indicator.SetDocumentLineIndex(documentLineIndex);

			int index = this.BinarySearch(documentLineIndex);
			// Inserting after the last index of an existing run places the new indicator behind
			// others on that line.
			if (index < 0) index = ~index;
			else while ((index < this.list.Count) && (this[index].DocumentLineIndex == documentLineIndex)) index++;
			this.list.Insert(index, indicator);

			// The added event fires after the list is updated, so handlers see the indicator in
			// the collection.
			this.document.OnIndicatorAdded(new IndicatorEventArgs(indicator));
			this.Invalidate();

			return indicator;
		}

		#endregion

		#region Clear

		/// <summary>
		/// Clears the collection, removing all indicators.
		/// </summary>
		public void Clear() {
			// Walks backward so each RemoveAt leaves unvisited indices unchanged.
			for (int i = this.list.Count - 1; i >= 0; i--) {
				LineIndicator indicator = this[i];
				this.document.OnIndicatorRemoved(new IndicatorEventArgs(indicator));
				// Resetting to -1 unbinds the indicator so it can be added again.
				indicator.SetDocumentLineIndex(-1);
				this.list.RemoveAt(i);
			}
			this.Invalidate();
		}

		/// <summary>
		/// Clears the collection of all indicators with the specified name.
		/// </summary>
		/// <param name="name">The name of the indicator to clear in the list.</param>
		public void Clear(string name) {
			// Backward iteration keeps indices valid while matching items are removed.
			for (int i = this.list.Count - 1; i >= 0; i--) {
				LineIndicator indicator = this[i];
				if (indicator.Name == name) {
					this.document.OnIndicatorRemoved(new IndicatorEventArgs(indicator));
					indicator.SetDocumentLineIndex(-1);
					this.list.RemoveAt(i);
				}
			}
			this.Invalidate();
		}

		#endregion

		#region Contains

		/// <summary>
		/// Determines whether the specified indicator is contained in the collection.
		/// </summary>
		/// <param name="indicator">The LineIndicator instance to find in the list.</param>
		/// <returns><b>true</b> if the specified indicator is contained in the collection; otherwise, <b>false</b>.</returns>
		public bool Contains(LineIndicator indicator) {
			return (this.list.Contains(indicator));
		}

		/// <summary>
		/// Determines whether an indicator with the specified name appears in the collection.
		/// </summary>
		/// <param name="name">The name of the indicator to find in the list.</param>
		/// <returns><b>true</b> if an indicator with the specified name appears in the the list; otherwise, <b>false</b>.</returns>
		public bool Contains(string name) {
			return (this.IndexOf(name) != -1);
		}

		#endregion

		#region CopyTo

		/// <summary>
		/// Copies the list to the specified array.
		/// </summary>
		/// <param name="array">The Array that is the destination of the elements copied from the collection.</param>
		/// <param name="index">The zero-based index in the array at which copying begins.</param>
		public void CopyTo(Array array, int index) {
			this.list.CopyTo(array, index);
		}

		#endregion

		#region Count

		/// <summary>
		/// Gets the number of indicators in the collection.
		/// </summary>
		public int Count {
			get { return this.list.Count; }
		}

		#endregion

		#region IEnumerable implementation

		/// <summary>
		/// Gets an enumerator that can iterate through the list.
		/// </summary>
		/// <returns>An IEnumerator for the collection.</returns>
		public virtual IEnumerator GetEnumerator() {
			return this.list.GetEnumerator();
		}

		#endregion

		#region GetIndicatorsForDocumentLine

		/// <summary>
		/// Gets all indicators for the specified document line.
		/// </summary>
		/// <param name="documentLineIndex">The index of the document line.</param>
		/// <returns>An array of LineIndicator instances.</returns>
		public LineIndicator[] GetIndicatorsForDocumentLine(int documentLineIndex) {
			int index = this.BinarySearch(documentLineIndex);
			// A negative search result means no indicator is on this line, so an empty array is
			// returned.
			if (index < 0) return new LineIndicator[0];

			// BinarySearch already returned the first of the run, so counting forward from it
			// covers the whole line.
			int count = 1;
			for (int i = index + 1; i < this.list.Count; i++) {
				if (this[i].DocumentLineIndex != documentLineIndex) break;
				count++;
			}

			LineIndicator[] indicators = new LineIndicator[count];
			this.list.CopyTo(index, indicators, 0, count);

			return indicators;
		}

		#endregion

		#region IndexOf

		/// <summary>
		/// Returns the zero-based index of the first occurrence of the specified indicator in the collection.
		/// </summary>
		/// <param name="indicator">The indicator to locate in the collection.</param>
		/// <returns>The zero-based index of the first occurrence of the specified indicator in the entire collection, if found; otherwise, -1.</returns>
		public int IndexOf(LineIndicator indicator) {
			return this.list.IndexOf(indicator);
		}

		/// <summary>
		/// Searches for an indicator by name.
		/// </summary>
		/// <param name="name">The name of the indicator to fetch.</param>
		/// <returns>The zero-based index of the first occurance of the value in the collection.</returns>
		public int IndexOf(string name) {
			// Linear scan because the list is sorted by line, not by name; returns the lowest-line
			// match.
			for (int index = 0; index < this.list.Count; index++) {
				if (this[index].Name == name) return index;
			}
			return -1;
		}

		#endregion

		#region IsSynchronized

		/// <summary>
		/// Gets a value indicating whether access to the collection is synchronized (thread safe).
		/// </summary>
		/// <returns><b>true</b> if access to the collection is synchronized (thread safe); otherwise, <b>false</b>.</returns>
		bool ICollection.IsSynchronized {
			get { return this.list.IsSynchronized; }
		}

		#endregion

		#region Remove

		/// <summary>
		/// Removes an indicator.
		/// </summary>
		/// <param name="indicator">The LineIndicator instance to remove.</param>
		public void Remove(LineIndicator indicator) {
			int index = this.list.IndexOf(indicator);
			if (index == -1) return;
			this.RemoveAt(index);
		}

		/// <summary>
		/// Removes the indicator at the given index.
		/// </summary>
		/// <param name="index">The zero-based index of the indicator to remove.</param>
		public void RemoveAt(int index) {
			LineIndicator indicator = this[index];
			this.list.RemoveAt(index);
			this.document.OnIndicatorRemoved(new IndicatorEventArgs(indicator));
			// The event fires while the indicator still reports its old line; unbinding follows.
			indicator.SetDocumentLineIndex(-1);
			this.Invalidate();
		}

		#endregion

		#region SyncRoot

		/// <summary>
		/// Gets an object that can be used to synchronize access to the collection.
		/// </summary>
		/// <returns>An object that can be used to synchronize access to the collection.</returns>
		object ICollection.SyncRoot {
			get { return this.list.SyncRoot; }
		}

		#endregion

		#region DocumentLineIndicatorCollection Indexer

		/// <summary>
		/// Gets an indicator at the specified index.
		/// </summary>
		public LineIndicator this[int index] {
			get { return (LineIndicator) this.list[index]; }
		}

		#endregion

		#region LineIndicatorComparer

		/// <summary>
		/// Represents a comparer for the LineIndicator class.
		/// </summary>
		private class LineIndicatorComparer : IComparer {
			/// <summary>
			/// Compares two objects and returns a value indicating whether one is less than, equal to, or greater than the other.
			/// </summary>
			/// <param name="x">The first object to compare.</param>
			/// <param name="y">The second object to compare.</param>
			/// <returns>Value Condition Less than zero<paramref name="x"/> is less than <paramref name="y"/>. Zero<paramref name="x"/> equals <paramref name="y"/>. Greater than zero<paramref name="x"/> is greater than <paramref name="y"/>.</returns>
			public int Compare(object x, object y) {
				LineIndicator l1 = (LineIndicator) x;
				// Only x is cast; y is expected to be the int line index passed to BinarySearch,
				// so this comparer cannot compare two indicators.
				return l1.DocumentLineIndex.CompareTo(y);
			}
		}

		#endregion

	}
}
