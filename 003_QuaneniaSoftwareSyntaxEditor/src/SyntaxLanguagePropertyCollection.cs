using System;
using System.Collections;
using QuaneniaSoftware.ComponentModel;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a collection of <see cref="SyntaxLanguageProperty"/> instances.
	/// </summary>
	public class SyntaxLanguagePropertyCollection : CollectionBase {

		/// <summary>
		/// Initializes a new instance of the <see cref="SyntaxLanguagePropertyCollection"/> class.
		/// </summary>
		public SyntaxLanguagePropertyCollection() {
		}

		/// <summary>
		/// Appends the specified object to the end of the collection.
		/// </summary>
		/// <param name="property">The <see cref="SyntaxLanguageProperty"/> instance to add.</param>
		public int Add(SyntaxLanguageProperty property) {
			// Duplicate keys are accepted; IndexOf and the string indexer find only the first.
			return List.Add(property);
		}

		/// <summary>
		/// Determines whether the collection contains an element with the specified <see cref="String"/>.
		/// </summary>
		/// <param name="key">The key of the element to retrieve.</param>
		/// <returns>
		/// <see langword="true"/> if the collection contains an element with the specified <see cref="String"/>; otherwise, <see langword="false"/>.
		/// </returns>
		public bool Contains(string key) {
			return IndexOf(key) != -1;
		}

		/// <summary>
		/// Gets the zero-based index of the element with the specified key.
		/// </summary>
		/// <param name="key">The value of the key to look for.</param>
		/// <returns>The index of the object in the collection if found; otherwise, -1.</returns>
		public int IndexOf(string key) {
			for (int i = 0; i < InnerList.Count; i++) {
				// Keys are compared by ordinal string equality, so the lookup is case-sensitive.
				if (this[i].Key == key)
					return i;
			}
			return -1;
		}

		/// <summary>
		/// Inserts the specified object into the collection at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index of the element.</param>
		/// <param name="property">The <see cref="SyntaxLanguageProperty"/> instance to add.</param>
		public void Insert(int index, SyntaxLanguageProperty property) {
			List.Insert(index, property);
		}

		/// <summary>
		/// Removes a property from the collection.
		/// </summary>
		/// <param name="property">The <see cref="SyntaxLanguageProperty"/> instance to remove.</param>
		public void Remove(SyntaxLanguageProperty property) {
			List.Remove(property);
		}

		/// <summary>
		/// Gets the <see cref="SyntaxLanguageProperty"/> at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index.</param>
		public SyntaxLanguageProperty this[int index] {
			get {
				return (SyntaxLanguageProperty)List[index];
			}
		}

		/// <summary>
		/// Gets the <see cref="SyntaxLanguageProperty"/> with the specified key.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <returns>A <see cref="SyntaxLanguageProperty"/> instance if the key is found; otherwise, <see langword="null"/>.</returns>
		public SyntaxLanguageProperty this[string key] {
			get {
				// A missing key gives null rather than an exception.
				int index = IndexOf(key);
				if (index != -1)
					return this[index];
				return null;
			}
		}
	}
}
