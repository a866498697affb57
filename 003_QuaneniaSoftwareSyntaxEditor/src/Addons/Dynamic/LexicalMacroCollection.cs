using System;

namespace QuaneniaSoftware.SyntaxEditor.Addons.Dynamic {

	/// <summary>
	/// Represents a keyed collection of <see cref="LexicalMacro"/> items.
	/// </summary>
	public class LexicalMacroCollection : QuaneniaSoftware.ComponentModel.KeyedLogicalTreeNodeCollection, IRegexMacroMap {
		
		/// <summary>
		/// Initializes a new instance of the <see cref="LexicalMacroCollection"/> class.
		/// </summary>
		public LexicalMacroCollection() : this(null) {}

		/// <summary>
		/// Initializes a new instance of the <see cref="LexicalMacroCollection"/> class.
		/// </summary>
		/// <param name="owner">An <see cref="ILogicalTreeNode"/> that owns this collection, or <see langword="null"/> if no owner exists.</param>
		public LexicalMacroCollection(QuaneniaSoftware.ComponentModel.ILogicalTreeNode owner) : base(owner) {}

		/// <summary>
		/// Returns a <see cref="RegexNode"/> to use for parsing containing the expanded macro values.
		/// </summary>
		/// <param name="key">A <see cref="String"/> value containing the unique key that identifies the macro that can be used within patterns.</param>
		/// <returns>A <see cref="RegexNode"/> to use for parsing containing the expanded macro values.</returns>
		/// <exception cref="ArgumentNullException"><i>key</i> is <see langword="null"/> (<b>Nothing</b> in Visual Basic).</exception>
		RegexNode IRegexMacroMap.GetRegexNodeForMacro(String key) {
			// An unknown key gives null instead of an exception.
			LexicalMacro lexicalMacro = this[key];
			if (lexicalMacro == null) return null;
			else return lexicalMacro.GetRegexNode(this);
		}

		/// <summary>
		/// Adds or updates a <see cref="LexicalMacro"/> object.
		/// </summary>
		/// <param name="lexicalMacro">The <see cref="LexicalMacro"/> object to add.</param>
		/// <returns>The index of the item that was added or updated.</returns>
		public Int32 Add(LexicalMacro lexicalMacro) {
			// A macro whose key already exists replaces the old one at the same index, so keys
			// stay unique and order is kept.
			Int32 index = this.IndexOf(lexicalMacro.Key);
			if (index != -1){
				// The replaced macro's cached RegexNode goes with it; the new macro parses its own
				// pattern on first use.
				this.SetCore(index, lexicalMacro);
				return index;
			}
			else return this.AddCore(lexicalMacro);
		}

		/// <summary>
		/// Clears all items from the collection.
		/// </summary>
		public void Clear() {
			this.ClearCore();
		}

		/// <summary>
		/// Removes the specified <see cref="LexicalMacro"/> item from the collection.
		/// </summary>
		/// <param name="lexicalMacro">The <see cref="LexicalMacro"/> item to remove.</param>
		/// <exception cref="ArgumentNullException"><i>item</i> is <see langword="null"/> (<b>Nothing</b> in Visual Basic).</exception>
		public void Remove(LexicalMacro lexicalMacro) {
			this.RemoveCore(lexicalMacro);
		}

		/// <summary>
		/// Removes the item at the specified zero-based index.
		/// </summary>
		/// <param name="index">The zero-based index of the item to remove.</param>
		/// <exception cref="ArgumentOutOfRangeException"><i>index</i> is outside the bounds of the list.</exception>
		public void RemoveAt(Int32 index) {
			this.RemoveAtCore(index);
		}

		/// <summary>
		/// Gets an item in the collection using the item's unique key.
		/// </summary>
		/// <value>The <see cref="LexicalMacro"/> instance with the specified key, or <see langword="null"/> (<b>Nothing</b> in Visual Basic) if there is no item with the specified key.</value>
		/// <exception cref="ArgumentNullException"><i>key</i> is <see langword="null"/> (<b>Nothing</b> in Visual Basic).</exception>
		/// <exception cref="ArgumentException"><i>key</i> is an empty string ("").</exception>
		public new LexicalMacro this[String key] {
			get {
				Int32 index = this.IndexOf(key);
				// A missing key returns null instead of throwing.
				if (index != -1) return this[index];
				return null;
			}
		}
	
		/// <summary>
		/// Gets a <see cref="LexicalMacro"/> at the specified zero-based index.
		/// </summary>
		/// <value>The <see cref="LexicalMacro"/> at the specified zero-based index.</value>
		/// <exception cref="ArgumentOutOfRangeException"><i>index</i> is outside the bounds of the list.</exception>
		public new LexicalMacro this[Int32 index] {
			// The cast relies on every stored item being a LexicalMacro, which the typed Add
			// enforces.
			get { return (LexicalMacro)this.InnerList[index]; }
		}

	}

}
