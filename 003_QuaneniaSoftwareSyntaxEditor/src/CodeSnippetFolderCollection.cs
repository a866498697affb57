using System;
using System.Collections;

namespace QuaneniaSoftware.SyntaxEditor
{
	/// <summary>
	/// Represents a collection of <see cref="CodeSnippetFolder"/> objects.
	/// </summary>
	public class CodeSnippetFolderCollection : ReadOnlyCollectionBase
	{

		/// <summary>
		/// Initializes a new instance of the <see cref="CodeSnippetFolderCollection"/> class.
		/// </summary>
		public CodeSnippetFolderCollection()
		{
		}

		/// <summary>
		/// Adds an object to the end of the collection.
		/// </summary>
		/// <param name="item">The object to be added to the end of the collection.</param>
		/// <returns>The position into which the new element was inserted.</returns>
		public int Add(CodeSnippetFolder item)
		{
			return this.InnerList.Add(item);
		}
		
		/// <summary>
		/// Adds the elements of an array to the end of the collection.
		/// </summary>
		/// <param name="items">An array whose elements should be added to the end of the collection. The array itself cannot be null but it can contain elements that are null, if type T is a reference type.</param>
		public void AddRange(CodeSnippetFolder[] items)
		{
			foreach (CodeSnippetFolder item in items)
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
		public bool Contains(CodeSnippetFolder item)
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
		/// Retrieves the first occurrence of a <see cref="CodeSnippet"/> within any child folders that has the specified code ready shortcut.
		/// </summary>
		/// <param name="shortcut">The shortcut to locate.</param>
		/// <param name="caseSensitive">A value indicating whether the shortcut comparison is case-sensitive.</param>
		/// <returns>If found, the <see cref="CodeSnippet"/>; otherwise, <c>null</c>.</returns>
		public CodeSnippet FindCodeSnippetWithShortcut(string shortcut, bool caseSensitive)
		{
			// Recursively look in each folder for the snippet
			foreach (CodeSnippetFolder codeSnippetFolder in this)
			{
				CodeSnippet codeSnippet = codeSnippetFolder.FindCodeSnippetWithShortcut(shortcut, caseSensitive);
				if (codeSnippet != null)
					return codeSnippet;
			}
			
			// Failed
			return null;
		}

		/// <summary>
		/// Searches for the specified object and returns the zero-based index of the first occurrence within the entire collection.
		/// </summary>
		/// <param name="item">The object to locate in the collection. The value can be null for reference types.</param>
		/// <returns>The zero-based index of the first occurrence of <paramref name="item"/> within the entire collection, if found; otherwise, -1.</returns>
		public int IndexOf(CodeSnippetFolder item)
		{
			return this.InnerList.IndexOf(item);
		}
		
		/// <summary>
		/// Inserts an element into the collection at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index at which item should be inserted.</param>
		/// <param name="item">The object to insert.</param>
		public void Insert(int index, CodeSnippetFolder item)
		{
			this.InnerList.Insert(index, item);
		}
		
		/// <summary>
		/// Removes the first occurrence of a specific object from the collection.
		/// </summary>
		/// <param name="item">The object to remove from the collection.</param>
		public void Remove(CodeSnippetFolder item)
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
		/// Gets the <see cref="CodeSnippetFolder"/> at the specified index.
		/// </summary>
		public CodeSnippetFolder this[int index]
		{
			get
			{
				return (CodeSnippetFolder)this.InnerList[index];
			}
		}
		
		/// <summary>
		/// Copies the elements of the collection to a new array.
		/// </summary>
		/// <returns>An array containing copies of the elements of the collection.</returns>
		public CodeSnippetFolder[] ToArray()
		{
			return (CodeSnippetFolder[])this.InnerList.ToArray(typeof(CodeSnippetFolder));
		}
		
	}

}
