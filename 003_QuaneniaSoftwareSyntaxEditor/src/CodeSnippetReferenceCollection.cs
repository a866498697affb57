using System;
using System.Collections;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Represents a collection of <see cref="CodeSnippetReference"/> objects.
	/// </summary>
	public class CodeSnippetReferenceCollection : System.Collections.ReadOnlyCollectionBase {

		/// <summary>
		/// Initializes a new insance of <see cref="CodeSnippetReferenceCollection"/>.
		/// </summary>
		public CodeSnippetReferenceCollection() {
		}

		/// <summary>
		/// Adds the specified <see cref="CodeSnippetReference"/> to the end of this <see cref="CodeSnippetReferenceCollection"/>.
		/// </summary>
		/// <param name="item">The item to add.</param>
		/// <returns>The index at which the value has been added.</returns>
		public int Add(CodeSnippetReference item) {
			// Null and duplicate entries are accepted without checks.
			return InnerList.Add(item);
		}

		/// <summary>
		/// Adds the items in the specified array to the end of this <see cref="CodeSnippetReferenceCollection"/>.
		/// </summary>
		/// <param name="items">The items to add.</param>
		public void AddRange(CodeSnippetReference[] items) {
			// A null array throws before any item is added.
			foreach (CodeSnippetReference item in items) {
				this.Add(item);
			}
		}

		/// <summary>
		/// Removes all elements from this <see cref="CodeSnippetReferenceCollection"/>.
		/// </summary>
		public void Clear() {
			InnerList.Clear();
		}

		/// <summary>
		/// Determines whether the <see cref="CodeSnippetReferenceCollection"/> contains the specific element.
		/// </summary>
		/// <param name="item">The <see cref="CodeSnippetReference"/> to locate in the <see cref="CodeSnippetReferenceCollection"/>.</param>
		/// <returns><see langword="true"/> if the <see cref="CodeSnippetReferenceCollection"/> contains the specified item; otherwise, <see langword="false"/>.</returns>
		public bool Contains(CodeSnippetReference item) {
			return InnerList.Contains(item);
		}

		/// <summary>
		/// Copies the <see cref="CodeSnippetReferenceCollection"/> elements to an existing one-dimensional <see cref="System.Array"/>, starting at the specified array index.
		/// </summary>
		/// <param name="array">The one-dimensional <see cref="System.Array"/> that is the destination of the elements copied from <see cref="CodeSnippetReferenceCollection"/>. The <see cref="System.Array"/> must have zero-based indexing.</param>
		/// <param name="startIndex">The zero-based index in array at which copying begins.</param>
		public void CopyTo(System.Array array, int startIndex) {
			// An array too small for startIndex plus Count throws partway, leaving the earlier
			// elements already copied.
			for (int i=0; i<this.Count; i++) {
				array.SetValue(this[i], startIndex + i);
			}
		}

		/// <summary>
		/// Searches for the specified <see cref="CodeSnippetReference"/> and returns the zero-based index of the first occurrence within the entire <see cref="CodeSnippetReferenceCollection"/>.
		/// </summary>
		/// <param name="item">The <see cref="CodeSnippetReference"/> to locate in the <see cref="CodeSnippetReferenceCollection"/>.</param>
		/// <returns>The zero-based index of the first occurrence of the specified item in the entire <see cref="CodeSnippetReferenceCollection"/>, if found; otherwise, -1.</returns>
		public int IndexOf(CodeSnippetReference item) {
			// Lookup uses the element's Equals, which for this class is reference identity.
			return InnerList.IndexOf(item);
		}

		/// <summary>
		/// Inserts an element into the <see cref="CodeSnippetReferenceCollection"/> at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index at which value should be inserted.</param>
		/// <param name="item">The <see cref="CodeSnippetReference"/> to insert.</param>
		public void Insert(int index, CodeSnippetReference item) {
			InnerList.Insert(index, item);
		}

		/// <summary>
		/// Removes the first occurrence of a specific <see cref="CodeSnippetReference"/> from the <see cref="CodeSnippetReferenceCollection"/>.
		/// </summary>
		/// <param name="item">The <see cref="CodeSnippetReference"/> to remove from the <see cref="CodeSnippetReferenceCollection"/>.</param>
		public void Remove(CodeSnippetReference item) {
			InnerList.Remove(item);
		}

		/// <summary>
		/// Removes the <see cref="CodeSnippetReferenceCollection"/> element at the specified index.
		/// </summary>
		/// <param name="index">The index of the element to remove.</param>
		public void RemoveAt(int index) {
			InnerList.RemoveAt(index);
		}

		/// <summary>
		/// Gets the <see cref="CodeSnippetReference"/> at the specified index.
		/// </summary>
		public CodeSnippetReference this[int index] {
			get {
				return ((CodeSnippetReference)InnerList[index]);
			}
		}
	}
}
