using System;
using System.Collections;

namespace QuaneniaSoftware.SyntaxEditor
{
	/// <summary>
	/// Represents a collection of <see cref="CodeSnippetImport"/> objects.
	/// </summary>
	public class CodeSnippetImportCollection : ReadOnlyCollectionBase
	{

		/// <summary>
		/// Initializes a new instance of the <see cref="CodeSnippetImportCollection"/> class.
		/// </summary>
		public CodeSnippetImportCollection()
		{
		}

		/// <summary>
		/// Adds an object to the end of the collection.
		/// </summary>
		/// <param name="item">The object to be added to the end of the collection.</param>
		/// <returns>The position into which the new element was inserted.</returns>
		public int Add(CodeSnippetImport item)
		{
			return this.InnerList.Add(item);
		}
		
		/// <summary>
		/// Adds the elements of an array to the end of the collection.
		/// </summary>
		/// <param name="items">An array whose elements should be added to the end of the collection. The array itself cannot be null but it can contain elements that are null, if type T is a reference type.</param>
		public void AddRange(CodeSnippetImport[] items)
		{
			foreach (CodeSnippetImport item in items)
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
		public bool Contains(CodeSnippetImport item)
		{
			return this.InnerList.Contains(item);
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
		public int IndexOf(CodeSnippetImport item)
		{
			return this.InnerList.IndexOf(item);
		}
		
		/// <summary>
		/// Inserts an element into the collection at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index at which item should be inserted.</param>
		/// <param name="item">The object to insert.</param>
		public void Insert(int index, CodeSnippetImport item)
		{
			this.InnerList.Insert(index, item);
		}
		
		/// <summary>
		/// Removes the first occurrence of a specific object from the collection.
		/// </summary>
		/// <param name="item">The object to remove from the collection.</param>
		public void Remove(CodeSnippetImport item)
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
		/// Gets the <see cref="CodeSnippetImport"/> at the specified index.
		/// </summary>
		public CodeSnippetImport this[int index]
		{
			get
			{
				return (CodeSnippetImport)this.InnerList[index];
			}
		}
		
	}
	
}
