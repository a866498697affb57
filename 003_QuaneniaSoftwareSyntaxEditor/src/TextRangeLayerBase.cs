using System;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace QuaneniaSoftware.SyntaxEditor
{
	/// <summary>
	/// Represents a common base from which all text range layers should inherit.
	/// </summary>
	/// <remarks>Inheritors must always call the <see cref="SerializationInfo" /> base constructor.</remarks>
	[Serializable]
	public abstract class TextRangeLayerBase : ICollection, ISerializable
	{

		/// <summary>
		/// The layer is kept sorted by offset with no two ranges overlapping; AddInternal enforces
		/// this, while InsertInternal and RemoveAtInternal rely on the caller to keep it.
		/// </summary>
		private string key;
		/// <summary>
		/// Holds ITextRange items, not TextRange values; every read casts to ITextRange.
		/// </summary>
		private ArrayList list;
		/// <summary>
		/// The tag is not written by GetObjectData, so it is null again after deserialization.
		/// </summary>
		private object tag;

		internal const string SavedChanges = "Saved Changes";
		internal const string UnsavedChanges = "Unsaved Changes";

		/// <summary>
		/// Condemns any saved changes.
		/// </summary>
		/// <param name="e">A <see cref="DocumentModificationEventArgs" /> object that contains the event data.</param>
		protected internal abstract void NotifyDocumentTextChanged(DocumentModificationEventArgs e);

		/// <summary>
		/// Indicates that the document is about to undergo a text change.
		/// </summary>
		/// <param name="e">A <see cref="DocumentModificationEventArgs" /> object that contains the event data.</param>
		protected internal abstract void NotifyDocumentTextChanging(DocumentModificationEventArgs e);

		/// <summary>
		/// This ordering compares a range's end offset against a plain int, so it only works with
		/// ArrayList.BinarySearch calls that pass an offset as the value.
		/// </summary>
		private IComparer textRangeEndOffsetComparer = new TextRangeEndOffsetComparer();

		/// <summary>
		/// Initializes a new instance of the <see cref="TextRangeLayerBase" /> class using serialized data.
		/// </summary>
		/// <param name="info">The object that holds the serialized object data.</param>
		/// <param name="context">The contextual information about the source or destination.</param>
		/// <remarks>
		/// This constructor provides for custom serialization.
		/// </remarks>
		protected TextRangeLayerBase(SerializationInfo info, StreamingContext context)
		{
			// The serialization keys "key" and "list" must match the names GetObjectData writes,
			// or stored layers will not load.
			key = info.GetString("key");
			// The comparer field is set by its initializer, so a deserialized layer can binary
			// search without running the key constructor.
			list = new ArrayList((object[])info.GetValue("list", typeof(object[])));
		}
		
		/// <summary>
		/// Returns the data needed to serialize the current instance.
		/// </summary>
		/// <param name="info">The object that holds the serialized object data.</param>
		/// <param name="context">The contextual information about the source or destination.</param>
		/// <remarks>
		/// Inheritors overriding this member should call the <see cref="ISerializable.GetObjectData" /> base implementation.
		/// </remarks>
		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("key", key);
			// The ranges are stored as an object array, and the matching constructor casts the
			// value back to object[].
			info.AddValue("list", list.ToArray());
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="TextRangeLayerBase" /> class.
		/// </summary>
		/// <param name="key">A <see cref="String" /> that uniquely identifies the layer.</param>
		/// <remarks>The <paramref name="key" /> value is stored in the <see cref="Key" /> property.</remarks>
		public TextRangeLayerBase(string key)
		{
			this.key = key;
			this.list = new ArrayList();
			// This repeats the field initializer; the comparer is already set at this point.
			this.textRangeEndOffsetComparer = new TextRangeEndOffsetComparer();
		}

		/// <summary>
		/// Adds a <see cref="TextRange" /> object to the list.
		/// </summary>
		/// <param name="textRange">The <see cref="TextRange" />.</param>
		/// <returns>The index at which the value has been added, or -1 if the <paramref name="textRange" /> could not be added.</returns>
		internal int AddInternal(ITextRange textRange)
		{
			// Normalize the text range to have StartOffset < EndOffset
			textRange.TextRange.Normalize();

			int index;

			// Get the binary search index
			index = this.BinarySearch(textRange.TextRange.StartOffset);
			// A negative result is the bitwise complement of the insertion point, so after this
			// index is the first range whose end offset is at or after the new start.
			if (index < 0)
				index = ~index;
			
			// Make sure the text range doesn't overlap the preceding or succeeding text ranges
			int count = this.Count;
			// When index equals count, the new range goes after every existing range and only the
			// check two slots back applies.
			if (index < count)
			{
				ITextRange currentTextRange = (ITextRange)this.list[index];

				// Can't overlap
				if (currentTextRange.TextRange.OverlapsWith(textRange.TextRange))
					return -1;

				// Can't be the same
				if ((currentTextRange.TextRange.StartOffset == textRange.TextRange.StartOffset) && (currentTextRange.TextRange.IsZeroLength) && (textRange.TextRange.IsZeroLength))
					return -1;

				// A zero-length range at the same start counts as coming before the new one, so
				// the duplicate-start check moves on to the range that follows it.
				if ((currentTextRange.TextRange.StartOffset == textRange.TextRange.StartOffset) && (currentTextRange.TextRange.IsZeroLength))
				{
					// Increase ordinal to select the following range for the checks below
					index++;
				}
				else
					// Increase ordinal so that newly added range does not land before the found one
					if (textRange.TextRange.StartOffset == currentTextRange.TextRange.EndOffset)
						index++;

				// Two ranges may never share a start offset. For example, inserting 5-8 next to an
				// existing 5-9 is rejected here.
				if ((index < this.list.Count) && (textRange.TextRange.StartOffset == ((ITextRange)this.list[index]).TextRange.StartOffset))
					return -1;
			}

			// This checks the range two slots before the insert point for an end offset equal to
			// the new start. Such touching ranges are rejected.
			if (index >= 2)
			{
				if (textRange.TextRange.StartOffset == ((ITextRange)this.list[index - 2]).TextRange.EndOffset)
					return -1;
			}

			// Returns the insert position so the caller can act on it; -1 above means the list was
			// left unchanged.
			this.list.Insert(index, textRange);
			return index;
		}

		/// <summary>
		/// Searches for the specified offset and return an index of the zero-based index of the TextRange value that contains the offset. If value is found, the return value is either that index or the bitwise complement of an index.
		/// </summary>
		/// <param name="value">The offset to locate.</param>
		/// <returns>The zero-based index of the TextRange value that contains the offset if found; otherwise, index into where it should be added</returns>
		internal int BinarySearch(int value)
		{
			// This matches on end offset only. An offset equal to a range's EndOffset finds that
			// range, even though the range may not contain it.
			return this.list.BinarySearch(value, this.textRangeEndOffsetComparer);
		}
		
		/// <summary>
		/// Clears this list.
		/// </summary>
		internal void ClearInternal()
		{
			this.list.Clear();
		}

		internal bool Contains(ITextRange textRange)
		{
			return this.list.Contains(textRange);
		}

		internal int IndexOf(ITextRange textRange)
		{
			return this.list.IndexOf(textRange);
		}

		internal void InsertInternal(int index, ITextRange textRange)
		{
			this.list.Insert(index, textRange);
		}

		internal void PrintTextRangeLayer()
		{
			for (int i = 0; i < this.list.Count; i ++)
				Trace.WriteLine(string.Format("Layer {0}-{1}: {2}", this.key, i, this.GetTextRange(i)));
		}
		
		internal void RemoveAtInternal(int index)
		{
			this.list.RemoveAt(index);
		}

		/// <summary>
		/// Determines whether the specified offset falls within any of the text ranges in the layer.
		/// </summary>
		/// <param name="offset">The offset to locate.</param>
		public bool Contains(int offset)
		{
			return (this.IndexOf(offset) != -1);
		}

		/// <summary>
		/// Copies the entire <see cref="TextRangeLayerBase" /> to a compatible one-dimensional <see cref="Array" />, starting at the specified index of the target array.
		/// </summary>
		/// <param name="array">The one-dimensional <see cref="Array" /> that is the destination of the elements copied from the collection. The <see cref="Array" /> must have zero-based indexing.</param>
		/// <param name="index">The zero-based index in <paramref name="array" /> at which copying begins.</param>
		/// <exception cref="ArgumentNullException">
		/// <para>
		/// <paramref name="array" /> is <see langword="null" />.
		/// </para>
		/// </exception>
		/// <exception cref="ArgumentOutOfRangeException">
		/// <para>
		/// <paramref name="index" /> is less than zero.
		/// </para>
		/// </exception>
		/// <exception cref="ArgumentException">
		/// <para>
		/// <paramref name="array" /> is multidimensional.
		/// </para>
		/// <para>-or-</para>
		/// <para>
		/// <paramref name="index" /> is equal to or greater than the length of <paramref name="array" />.
		/// </para>
		/// <para>-or-</para>
		/// <para>
		/// The number of elements in the source <see cref="TextRangeLayerBase" /> is greater than the available space between the index of the target array and the end of the target
		/// array.
		/// </para>
		/// <para>-or-</para>
		/// <para>
		/// <paramref name="array" /> is of a different type than the source <see cref="TextRangeLayerBase" />.
		/// </para>
		/// <para>-or-</para>
		/// <para>
		/// The type of the source <see cref="TextRangeLayerBase" /> cannot be cast automatically to the type of the destination <paramref name="array" />.
		/// </para>
		/// </exception>
		public void CopyTo(Array array, int index)
		{
			this.list.CopyTo(array, index);
		}

		/// <summary>
		/// Copies a range of elements from the <see cref="TextRangeLayerBase" /> to a compatible one-dimensional <see cref="Array" />, starting at the specified index of the target array.
		/// </summary>
		/// <param name="index">The zero-based index in the source <see cref="TextRangeLayerBase" /> at which copying begins.</param>
		/// <param name="array">The one-dimensional <see cref="Array" /> that is the destination of the elements copied from the collection. The <see cref="Array" /> must have zero-based indexing.</param>
		/// <param name="arrayIndex">The zero-based index in <paramref name="array" /> at which copying begins.</param>
		/// <param name="count">The number of elements to copy.</param>
		/// <exception cref="ArgumentNullException">
		/// <para>
		/// <paramref name="array" /> is <see langword="null" />.
		/// </para>
		/// </exception>
		/// <exception cref="ArgumentOutOfRangeException">
		/// <para>
		/// <paramref name="index" /> is less than the lower bound of the <see cref="TextRangeLayerBase" />.
		/// </para>
		/// <para>-or-</para>
		/// <para>
		/// <paramref name="arrayIndex" /> is less than zero.
		/// </para>
		/// </exception>
		/// <exception cref="ArgumentException">
		/// <para>
		/// <paramref name="array" /> is multidimensional.
		/// </para>
		/// <para>-or-</para>
		/// <para>
		/// <paramref name="arrayIndex" /> is equal to or greater than the length of <paramref name="array" />.
		/// </para>
		/// <para>-or-</para>
		/// <para>
		/// <paramref name="count" /> is greater than the available number of elements starting at <paramref name="index" /> in the source <see cref="TextRangeLayerBase" />.
		/// </para>
		/// <para>-or-</para>
		/// <para>
		/// The number of elements from <paramref name="index" /> to the end of the source <see cref="TextRangeLayerBase" /> is greater than the available space from
		/// <paramref name="arrayIndex" /> to the end of the destination <paramref name="array" />. 
		/// </para>
		/// <para>-or-</para>
		/// <para>
		/// <paramref name="array" /> is of a different type than the source <see cref="TextRangeLayerBase" />.
		/// </para>
		/// <para>-or-</para>
		/// <para>
		/// The type of the source <see cref="TextRangeLayerBase" /> cannot be cast automatically to the type of the destination <paramref name="array" />.
		/// </para>
		/// </exception>
		public void CopyTo(int index, Array array, int arrayIndex, int count)
		{
			this.list.CopyTo(index, array, arrayIndex, count);
		}

		/// <summary>
		/// Gets the number of <see cref="TextRange" /> objects in the list.
		/// </summary>
		public int Count
		{
			get
			{
				return this.list.Count;
			}
		}

		/// <summary>
		/// Returns an enumerator that can iterate through the items in the collection.
		/// </summary>
		/// <returns>An enumerator that can be used to iterate through the collection.</returns>
		public virtual IEnumerator GetEnumerator()
		{
			return this.list.GetEnumerator();
		}

		/// <summary>
		/// Gets the <see cref="TextRange" /> object at the specified index.
		/// </summary>
		/// <param name="index">The index.</param>
		protected ITextRange GetTextRange(int index)
		{
			return (ITextRange)this.list[index];
		}

		/// <summary>
		/// Searches for the specified value and return an index of the zero-based index of the TextRange value that contains the offset. If value is found, the return value is the index.
		/// </summary>
		/// <param name="offset">The offset to locate.</param>
		/// <returns>The zero-based index of the TextRange value that contains the offset if found; otherwise, -1</returns>
		/// <remarks>This differs from <see cref="BinarySearch(int)" /> in that it returns the actual index and is therefore more suitable for
		/// testing whether or not a TextRange exists at a given offset.  This mehod is used in <see cref="Contains(int)" />.</remarks>
		public int IndexOf(int offset)
		{
			int upper = this.list.Count - 1;
			int lower = 0;

			// A single-element list is tested directly. If that range does not contain the offset,
			// execution falls through to the general search, which also returns -1.
			if (upper == 0)
			{
				if (this.GetTextRange(upper).TextRange.Contains(offset))
					return upper;
			}

			// If we have an empty list, return -1
			if (upper == -1)
				return -1;

			// Binary Search
			if ((offset < this.GetTextRange(lower).TextRange.StartOffset) || (offset > this.GetTextRange(upper).TextRange.EndOffset))
				return -1;
			// The bounds use inclusive start and end offsets, so an offset that lands exactly on a
			// boundary is found by the middle checks. TextRange.Contains is only used in the final
			// check.
			while (lower < upper)
			{
				// Get Milestone
				int middle = (upper + lower) / 2;

				// Set iterator
				if (offset < this.GetTextRange(middle).TextRange.StartOffset)
					upper = middle - 1;
				else if (offset > this.GetTextRange(middle).TextRange.EndOffset)
					lower = middle + 1;
				else
					return middle;
			}

			// Sanity check
			if (lower == upper)
			{
				// When the search narrows to one candidate, it still has to contain the offset.
				// Otherwise the offset falls in a gap between ranges.
				if (!this.GetTextRange(lower).TextRange.Contains(offset))
					return -1;

				return lower;
			}
			return -1;
		}

		/// <summary>
		/// Gets whether access to the collection is synchronized (thread-safe).
		/// </summary>
		public bool IsSynchronized
		{
			get
			{
				return this.list.IsSynchronized;
			}
		}

		/// <summary>
		/// Gets the key that uniquely identifies the layer.
		/// </summary>
		public string Key
		{
			get
			{
				return this.key;
			}
		}

		/// <summary>
		/// Determines whether the layer overlaps with a specified text range.
		/// </summary>
		/// <param name="textRange">The offset to locate.</param>
		public bool OverlapsWith(TextRange textRange)
		{
			int index;

			// Get the binary search index
			index = this.BinarySearch(textRange.EndOffset);
			// Starts from the first range whose end offset is at or after the given range's end.
			// That range and the one before it are the only ones that can overlap.
			if (index < 0)
				index = ~index;
				
			if (index < this.list.Count)
			{
				if (((ITextRange)this.list[index]).TextRange.OverlapsWith(textRange))
					return true;
			}
			
			if (index > 0)
			{
				// The previous range ends before textRange.EndOffset, so it overlaps only if it
				// extends past the start.
				if (((ITextRange)this.list[index - 1]).TextRange.EndOffset > textRange.StartOffset)
					return true;
			}

			return false;
		}

		/// <summary>
		/// Gets an object that can be used to synchronize access to the collection.
		/// </summary>
		public object SyncRoot
		{
			get
			{
				return this.list.SyncRoot;
			}
		}

		/// <summary>
		/// Gets or sets an object stored with the layer.
		/// </summary>
		/// <value>
		/// The default value is null.
		/// </value>
		public object Tag
		{
			get
			{
				return this.tag;
			}
			set
			{
				this.tag = value;
			}
		}

		/// <summary>
		/// Provides the ability to perform a custom comparison between two objects, one of which implements <see cref="ITextRange" />.
		/// </summary>
		private class TextRangeEndOffsetComparer : IComparer
		{

			/// <summary>
			/// Compares two <see cref="ITextRange" /> objects for an ascending sort order.
			/// </summary>
			/// <param name="x">The left-hand object being compared.</param>
			/// <param name="y">The right-hand object being compared.</param>
			/// <returns>
			/// <para>
			/// A value of -1 if <paramref name="x" /> is less than <paramref name="y" />. 
			/// </para>
			/// <para>
			/// -or-
			/// </para>
			/// <para>
			/// A value of 1 if <paramref name="x" /> is greater than <paramref name="y" />. 
			/// </para>
			/// <para>
			/// -or-
			/// </para>
			/// <para>
			/// A value of 0 if <paramref name="x" /> is equal to <paramref name="y" />.
			/// </para>
			/// </returns>
			public int Compare(object x, object y)
			{
				if (x == null)
					return 0;
				// x is a list element and y is the offset being searched. A null element sorts as
				// equal to any offset.
				return ((ITextRange)x).TextRange.EndOffset.CompareTo(y);
			}

		}

	}
}
