using System;
using System.Collections;

namespace QuaneniaSoftware.SyntaxEditor
{
	/// <summary>
	/// Represents a list of <see cref="CodeSnippet"/> objects.
	/// </summary>
	public class CodeSnippetCollection : ReadOnlyCollectionBase
	{
		/// <summary>
		/// Adds a <see cref="CodeSnippet"/> object to the collection.
		/// </summary>
		/// <param name="item">The item to add.</param>
		/// <returns>The index of the newly added item.</returns>
		/// <remarks>The item isn't re-sorted, it just adds to the end of the collection.</remarks>
		public int Add(CodeSnippet item)
		{
			// Duplicates and nulls are accepted as they are.
			return InnerList.Add(item);
		}

		/// <summary>
		/// Adds the elements of an array to the end of this <see cref="CodeSnippetCollection"/>.
		/// </summary>
		/// <param name="items">An array whose elements should be added to the end of this <see cref="CodeSnippetCollection"/>.</param>
		public void AddRange(CodeSnippet[] items)
		{
			foreach (CodeSnippet item in items)
				this.Add(item);
		}
		
		/// <summary>
		/// Removes all items from the collection.
		/// </summary>
		public void Clear()
		{
			InnerList.Clear();
		}

		/// <summary>
		/// Determines whether an item is in the collection.
		/// </summary>
		/// <param name="item">The object to locate in the collection.</param>
		/// <returns>True if the item is in the collection; otherwise false.</returns>
		public bool Contains(CodeSnippet item)
		{
			return InnerList.Contains(item);
		}

		/// <summary>
		/// Determines whether an item with the specified shortcut is in the collection.
		/// </summary>
		/// <param name="shortcut">The <see cref="CodeSnippet"/> shortcut to locate.</param>
		/// <returns>True if the item is in the collection; otherwise false.</returns>
		public bool Contains(string shortcut)
		{
			return IndexOf(shortcut) != -1;
		}
		
		/// <summary>
		/// Copies the elements of an <see cref="Array"/> to the collection, starting at a particular <see cref="Array"/> index.
		/// </summary>
		/// <param name="array">The <see cref="Array"/> that is the destination of the elements copied from the collection.</param>
		/// <param name="startIndex">The zero-based index in <paramref name="array"/> at which copying begins.</param>
		public void CopyTo(Array array, int startIndex)
		{
			// The destination must have room from startIndex onward, or SetValue throws partway
			// through, after earlier elements are already copied.
			for (int i = 0; i < this.Count; i++)
				array.SetValue(this[i], startIndex + i);
		}
		
		/// <summary>
		/// Returns the zero-based index for an item in the collection.
		/// </summary>
		/// <param name="item">The item to locate in the collection.</param>
		/// <returns>The zero-based index of the item in the collection; else -1 if the item is not found.</returns>
		public int IndexOf(CodeSnippet item)
		{
			return InnerList.IndexOf(item);
		}
		
		/// <summary>
		/// Gets the zero-based index for an item in the collection with the specified shortcut.
		/// </summary>
		/// <param name="shortcut">The <see cref="CodeSnippet"/> shortcut to locate.</param>
		/// <returns>The zero-based index of the item in the collection; else -1 if the item is not found.</returns>
		public int IndexOf(string shortcut)
		{
			// Returns the first match only, so with duplicate shortcuts the later snippets are
			// unreachable by shortcut. The == comparison is ordinal and case-sensitive, and
			// passing null matches snippets with no shortcut.
			for (int i = 0; i < InnerList.Count; i++)
			{
				if (this[i].Shortcut == shortcut)
					return i;
			}
			
			return -1;
		}
		
		/// <summary>
		/// Inserts an item into the collection at the specified index.
		/// </summary>
		/// <param name="index">The index at which <paramref name="item"/> should be inserted.</param>
		/// <param name="item">The CodeSnippet object to insert.</param>
		public void Insert(int index, CodeSnippet item)
		{
			InnerList.Insert(index, item);
		}

		/// <summary>
		/// Removes the occurrence of a specific item from the collection.
		/// </summary>
		/// <param name="item">The CodeSnippet object to remove from the collection.</param>
		public void Remove(CodeSnippet item)
		{
			InnerList.Remove(item);
		}
		
		/// <summary>
		/// Removes an item from the collection at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index of item to remove from the collection.</param>
		public void RemoveAt(int index)
		{
			InnerList.RemoveAt(index);
		}
	
		/// <summary>
		/// Gets the <see cref="CodeSnippet"/> at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index of the element to get.</param>
		public CodeSnippet this[int index]
		{
			get { return (CodeSnippet)InnerList[index]; }
		}

		/// <summary>
		/// Gets the <see cref="CodeSnippet"/> with the specified shortcut.
		/// </summary>
		/// <param name="shortcut">The shortcut for the desired <see cref="CodeSnippet"/>.</param>
		public CodeSnippet this[string shortcut]
		{
			get
			{
				int index = IndexOf(shortcut);
				if (index != -1)
					return this[index];

				// An unknown shortcut returns null rather than throwing.
				return null;
			}
		}
	}
}
