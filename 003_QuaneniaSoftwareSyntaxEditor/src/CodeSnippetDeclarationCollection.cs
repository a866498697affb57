namespace QuaneniaSoftware.SyntaxEditor
{
	using System;
	using System.Collections;


	/// <summary>
	/// Represents a collection of <see cref="CodeSnippetDeclaration"/> objects.
	/// </summary>
	public class CodeSnippetDeclarationCollection : ReadOnlyCollectionBase
	{

		/// <summary>
		/// Initializes a new instance of the <see cref="CodeSnippetDeclarationCollection"/> class.
		/// </summary>
		public CodeSnippetDeclarationCollection()
		{
		}

		/// <summary>
		/// Adds an object to the end of the collection.
		/// </summary>
		/// <param name="item">The object to be added to the end of the collection.</param>
		/// <returns>The position into which the new element was inserted.</returns>
		public int Add(CodeSnippetDeclaration item)
		{
			// Null items are accepted, but a null entry makes the ID search throw when it reaches
			// that entry.
			return this.InnerList.Add(item);
		}
		
		/// <summary>
		/// Adds the elements of an array to the end of the collection.
		/// </summary>
		/// <param name="items">An array whose elements should be added to the end of the collection. The array itself cannot be null but it can contain elements that are null, if type T is a reference type.</param>
		public void AddRange(CodeSnippetDeclaration[] items)
		{
			// A null array throws before anything is added; items before a failing one stay added.
			foreach (CodeSnippetDeclaration item in items)
				this.Add(item);
		}
		
		/// <summary>
		/// Removes all elements from the collection.
		/// </summary>
		public void Clear()
		{
			this.InnerList.Clear();
		}
		
		/// <summary>
		/// Determines whether an element is in the collection.
		/// </summary>
		/// <param name="item">The object to locate in the collection. The value can be null for reference types.</param>
		/// <returns><c>true</c> if item is found in the collection; otherwise, false.</returns>
		public bool Contains(CodeSnippetDeclaration item)
		{
			return this.InnerList.Contains(item);
		}
		
		/// <summary>
		/// Determines whether an element is in the collection.
		/// </summary>
		/// <param name="id">The ID of the object to locate in the collection.</param>
		/// <returns><c>true</c> if an item with <paramref name="id"/> is found in the collection; otherwise, false.</returns>
		public bool Contains(string id)
		{
			// This is true when any entry's ID equals the given one, including a null ID matching
			// a null search.
			return (this.IndexOf(id) != -1);
		}
		
		/// <summary>
		/// Copies the entire collection to a compatible one-dimensional <see cref="Array"/>, starting at the specified index of the target array.
		/// </summary>
		/// <param name="array">The one-dimensional Array that is the destination of the elements copied from the collection. The Array must have zero-based indexing.</param>
		/// <param name="startIndex">The zero-based index in array at which copying begins.</param>
		public void CopyTo(Array array, int startIndex)
		{
			// Perform the copy
			for (int index = 0; index < this.Count; index++)
				array.SetValue(this[index], startIndex + index);
		}
		
		/// <summary>
		/// Searches for the specified object and returns the zero-based index of the first occurrence within the entire collection.
		/// </summary>
		/// <param name="item">The object to locate in the collection. The value can be null for reference types.</param>
		/// <returns>The zero-based index of the first occurrence of <paramref name="item"/> within the entire collection, if found; otherwise, -1.</returns>
		public int IndexOf(CodeSnippetDeclaration item)
		{
			return this.InnerList.IndexOf(item);
		}
		
		/// <summary>
		/// Searches for an item with the specified ID and returns the zero-based index of the first occurrence within the entire collection.
		/// </summary>
		/// <param name="id">The ID of the object to locate in the collection.</param>
		/// <returns>The zero-based index of the first occurrence of an item with <paramref name="id"/> within the entire collection, if found; otherwise, -1.</returns>
		public int IndexOf(string id)
		{
			// This is a linear scan with ordinal, case-sensitive string equality. With duplicate
			// IDs the first one wins, so an earlier declaration hides a later one with the same
			// ID.
			for (int i = 0; i < this.InnerList.Count; i++)
				if (this[i].ID == id)
					return i;
			return -1;
		}
		
		/// <summary>
		/// Inserts an element into the collection at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index at which item should be inserted.</param>
		/// <param name="item">The object to insert.</param>
		public void Insert(int index, CodeSnippetDeclaration item)
		{
			// An index past Count throws; inserting at Count appends.
			this.InnerList.Insert(index, item);
		}
		
		/// <summary>
		/// Removes the first occurrence of a specific object from the collection.
		/// </summary>
		/// <param name="item">The object to remove from the collection.</param>
		public void Remove(CodeSnippetDeclaration item)
		{
			this.InnerList.Remove(item);
		}
		
		/// <summary>
		/// Removes the element at the specified index of the collection.
		/// </summary>
		/// <param name="index">The zero-based index of the element to remove.</param>
		public void RemoveAt(int index)
		{
			this.InnerList.RemoveAt(index);
		}

		/// <summary>
		/// Gets the <see cref="CodeSnippetDeclaration"/> at the specified index.
		/// </summary>
		public CodeSnippetDeclaration this[int index]
		{
			get
			{
				return (CodeSnippetDeclaration)this.InnerList[index];
			}
		}
		
		/// <summary>
		/// Gets the <see cref="CodeSnippetDeclaration"/> at the specified ID.
		/// </summary>
		public CodeSnippetDeclaration this[string id]
		{
			get
			{
				int index = this.IndexOf(id);
				// An unknown ID yields null rather than throwing, unlike the integer indexer.
				return (index != -1 ? this[index] : null);
			}
		}
		
	}
	
}
