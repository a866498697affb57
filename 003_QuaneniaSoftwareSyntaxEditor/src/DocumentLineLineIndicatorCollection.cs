using System;
using System.Collections;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a line indicator collection for a <see cref="DocumentLine"/>.
	/// </summary>
	public class DocumentLineLineIndicatorCollection : ICollection {
		/// <summary>
		/// A cached view of the document-wide collection filtered to this line; it owns nothing and
		/// every change is routed to the document.
		/// </summary>
		private DocumentLine documentLine;

		private ArrayList list;
		/// <summary>
		/// Starts dirty so the first read loads, and any mutation sets it again because the
		/// document collection may have changed.
		/// </summary>
		private bool isDirty = true;

		#region Constructor

		/// <summary>
		/// Initializes a new instance of the DocumentLineLineIndicatorCollection class.
		/// </summary>
		/// <param name="documentLine">The parent DocumentLine instance.</param>
		internal DocumentLineLineIndicatorCollection(DocumentLine documentLine) {
			this.documentLine = documentLine;
			this.list = new ArrayList();
		}

		#endregion

		#region Refresh

		/// <summary>
		/// Resynchronizes the data with the internal line data.
		/// </summary>
		private void Refresh() {
			if (this.isDirty) {
				this.list.Clear();
				// The line index is read at refresh time, so a cache that is not re-dirtied after
				// lines shift can show another line's indicators.
				this.list.AddRange(this.documentLine.Document.LineIndicators.GetIndicatorsForDocumentLine(this.documentLine.Index));
				this.isDirty = false;
			}
		}

		#endregion

		#region Add

		/// <summary>
		/// Adds the specified indicator to the collection.
		/// </summary>
		/// <param name="indicator">The LineIndicator instance to add.</param>
		/// <returns>The specified indicator.</returns>
		public LineIndicator Add(LineIndicator indicator) {
			// Marked dirty before delegating, so the cache is reloaded even if Add throws after
			// changing the document collection.
			this.isDirty = true;
			return this.documentLine.Document.LineIndicators.Add(indicator, this.documentLine.Index);
		}

		#endregion

		#region Clear

		/// <summary>
		/// Clears the collection, removing all indicators.
		/// </summary>
		public void Clear() {
			// Refresh the synchronization data
			this.Refresh();

			// Just remove all indicators
			for (int index = this.list.Count - 1; index >= 0; index--) this.documentLine.Document.LineIndicators.Remove(this[index]);

			// Clear out the collection
			this.isDirty = true;
		}

		/// <summary>
		/// Clears the collection of all indicators with the specified name.
		/// </summary>
		/// <param name="name">The name of the indicator to clear in the list.</param>
		public void Clear(string name) {
			// Refresh the synchronization data
			this.Refresh();

			// Just remove all indicators
			for (int index = this.list.Count - 1; index >= 0; index--)
				if (this[index].Name == name)
					this.documentLine.Document.LineIndicators.Remove(this[index]);

			// Clear out the collection
			this.isDirty = true;
		}

		#endregion

		#region Contains

		/// <summary>
		/// Determines whether the specified indicator is contained in the collection.
		/// </summary>
		/// <param name="indicator">The LineIndicator instance to find in the list.</param>
		/// <returns><b>true</b> if the specified indicator is contained in the collection; otherwise, <b>false</b>.</returns>
		public bool Contains(LineIndicator indicator) {
			this.Refresh();
			return (this.list.Contains(indicator));
		}

		/// <summary>
		/// Determines whether an indicator with the specified name appears in the collection.
		/// </summary>
		/// <param name="name">The name of the indicator to find in the list.</param>
		/// <returns><b>true</b> if an indicator with the specified name appears in the the list; otherwise, <b>false</b>.</returns>
		public bool Contains(string name) {
			this.Refresh();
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
			this.Refresh();
			this.list.CopyTo(array, index);
		}

		#endregion

		#region Count

		/// <summary>
		/// Gets the number of indicators in the collection.
		/// </summary>
		public int Count {
			get {
				this.Refresh();
				return this.list.Count;
			}
		}

		#endregion

		#region IEnumerable implementation

		/// <summary>
		/// Gets an enumerator that can iterate through the list.
		/// </summary>
		/// <returns>An IEnumerator for the collection.</returns>
		public virtual IEnumerator GetEnumerator() {
			this.Refresh();
			return this.list.GetEnumerator();
		}

		#endregion

		#region IndexOf

		/// <summary>
		/// Returns the zero-based index of the first occurrence of the specified indicator in the collection.
		/// </summary>
		/// <param name="indicator">The indicator to locate in the collection.</param>
		/// <returns>The zero-based index of the first occurrence of the specified indicator in the entire collection, if found; otherwise, -1.</returns>
		public int IndexOf(LineIndicator indicator) {
			this.Refresh();
			return this.list.IndexOf(indicator);
		}

		/// <summary>
		/// Searches for an indicator by name.
		/// </summary>
		/// <param name="name">The name of the indicator to fetch.</param>
		/// <returns>The zero-based index of the first occurance of the value in the collection.</returns>
		public int IndexOf(string name) {
			this.Refresh();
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
			this.Refresh();
			int index = this.list.IndexOf(indicator);
			if (index == -1) return;
			this.RemoveAt(index);
		}

		/// <summary>
		/// Removes the indicator at the given index.
		/// </summary>
		/// <param name="index">The zero-based index of the indicator to remove.</param>
		public void RemoveAt(int index) {
			this.Refresh();
			// The index refers to the cached view, which is refreshed first so it matches the
			// document collection.
			this.documentLine.Document.LineIndicators.Remove(this[index]);
			this.isDirty = true;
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

		#region DocumentLineLineIndicatorCollection Indexer

		/// <summary>
		/// Gets an indicator at the specified index.
		/// </summary>
		public LineIndicator this[int index] {
			get {
				this.Refresh();
				return (LineIndicator) this.list[index];
			}
		}

		#endregion

	}

}
