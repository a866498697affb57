using System;

namespace QuaneniaSoftware.SyntaxEditor.Addons.Dynamic {

	/// <summary>
	/// Represents a keyed collection of <see cref="LexicalPatternGroup"/>.
	/// </summary>
	public class LexicalPatternGroupCollection : QuaneniaSoftware.ComponentModel.KeyedLogicalTreeNodeCollection {
		
		/// <summary>
		/// Initializes a new instance of the <see cref="LexicalPatternGroupCollection"/> class.
		/// </summary>
		public LexicalPatternGroupCollection() : this(null) {}

		/// <summary>
		/// Initializes a new instance of the <see cref="LexicalPatternGroupCollection"/> class.
		/// </summary>
		/// <param name="owner">An <see cref="ILogicalTreeNode"/> that owns this collection, or <see langword="null"/> if no owner exists.</param>
		public LexicalPatternGroupCollection(QuaneniaSoftware.ComponentModel.ILogicalTreeNode owner) : base(owner) {}

		/// <summary>
		/// Adds an item to the collection.
		/// </summary>
		/// <param name="lexicalPatternGroup">The <see cref="LexicalPatternGroup"/> to add to the collection.</param>
		/// <returns>The zero-based index at which the item was inserted.</returns>
		/// <exception cref="ArgumentNullException">
		///		<para><i>item</i> is <see langword="null"/> (<b>Nothing</b> in VB.NET).</para>
		/// </exception>
		public Int32 Add(LexicalPatternGroup lexicalPatternGroup) {
			// Goes straight to AddCore; unlike LexicalMacroCollection.Add, there is no earlier key
			// lookup that replaces an existing group.
			return this.AddCore(lexicalPatternGroup);
		}

		/// <summary>
		/// Returns a value indicating whether the specified key can be added to the collection.
		/// </summary>
		public override Boolean AllowEmptyKeys {
			// Groups without a key can be stored, so several groups may share the empty key.
			get { return true; }
		}

		/// <summary>
		/// Clears all items in the collection.
		/// </summary>
		public void Clear() {
			// Removes every group; the owning state keeps this collection instance.
			this.ClearCore();
		}

		/// <summary>
		/// Inserts a <see cref="LexicalPatternGroup"/> into the collection at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index where the item should be inserted.</param>
		/// <param name="lexicalPatternGroup">The <see cref="LexicalPatternGroup"/> to insert.</param>
		/// <exception cref="ArgumentNullException"><i>item</i> is <see langword="null"/> (<b>Nothing</b> in Visual Basic).</exception>
		/// <exception cref="ArgumentOutOfRangeException"><i>index</i> is less than zero or greater than the <see cref="Count"/>.</exception>
		public void Insert(Int32 index, LexicalPatternGroup lexicalPatternGroup) {
			this.InsertCore(index, lexicalPatternGroup);
		}

		/// <summary>
		/// Gets the <see cref="DynamicLexicalState"/> that owns this collection.
		/// </summary>
		/// <value>The <see cref="DynamicLexicalState"/> that owns this collection.</value>
		public DynamicLexicalState LexicalState {
			// Null when the owner is not a DynamicLexicalState, including a collection made with
			// the parameterless constructor.
			get { return (this.OwnerCore as DynamicLexicalState); }
		}

		/// <summary>
		/// Removes the specified <see cref="LexicalPatternGroup"/> item from the collection.
		/// </summary>
		/// <param name="lexicalPatternGroup">The item to remove.</param>
		/// <exception cref="ArgumentNullException"><i>item</i> is <see langword="null"/> (<b>Nothing</b> in Visual Basic).</exception>
		public void Remove(LexicalPatternGroup lexicalPatternGroup) {
			this.RemoveCore(lexicalPatternGroup);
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
		/// <value>The <see cref="LexicalPatternGroup"/> instance with the specified key, or <see langword="null"/> (<b>Nothing</b> in Visual Basic) if there is no item with the specified key.</value>
		/// <exception cref="ArgumentNullException"><i>key</i> is <see langword="null"/> (<b>Nothing</b> in Visual Basic).</exception>
		/// <exception cref="ArgumentException"><i>key</i> is an empty string ("").</exception>
		public new LexicalPatternGroup this[String key] {
			get {
				// With shared empty keys, this lookup returns only the single group that IndexOf
				// reports.
				Int32 index = this.IndexOf(key);
				// A missing key returns null instead of throwing.
				if (index != -1) return this[index];
				return null;
			}
		}

		/// <summary>
		/// Gets a <see cref="LexicalPatternGroup"/> at the specified zero-based index.
		/// </summary>
		/// <value>The <see cref="LexicalPatternGroup"/> at the specified zero-based index.</value>
		/// <exception cref="ArgumentOutOfRangeException"><i>index</i> is outside the bounds of the list.</exception>
		public new LexicalPatternGroup this[Int32 index] {
			// The cast relies on every stored item being a LexicalPatternGroup, which the typed
			// Add and Insert enforce.
			get { return (LexicalPatternGroup)this.InnerList[index]; }
		}

	}

}
