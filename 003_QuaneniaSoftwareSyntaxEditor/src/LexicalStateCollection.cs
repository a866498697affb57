using System;
using QuaneniaSoftware.ComponentModel;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Represents a collection of <see cref="ILexicalState"/> objects.
	/// </summary>
	public class LexicalStateCollection : KeyedLogicalTreeNodeCollection {

		private SyntaxLanguage language;
		private ILexicalState parentLexicalState;

		/// <summary>
		/// Initializes a new instance of the <see cref="LexicalStateCollection"/> class.
		/// </summary>
		public LexicalStateCollection()
			: this(null, false) {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="LexicalStateCollection"/> class.
		/// </summary>
		/// <param name="owner">The owner.</param>
		public LexicalStateCollection(ILogicalTreeNode owner)
			: this(owner, false) {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="LexicalStateCollection"/> class.
		/// </summary>
		/// <param name="owner">The owner.</param>
		/// <param name="autoAssignParent">If <c>true</c> the parent is automatically assigned.</param>
		internal LexicalStateCollection(ILogicalTreeNode owner, bool autoAssignParent)
			: base(owner) {
			// Set before any items are added.
			this.AutoAssignParent = autoAssignParent;

			// Depending on the owner type, at most one of these is non-null. Both are null for any
			// other owner.
			this.language = owner as SyntaxLanguage;
			this.parentLexicalState = owner as ILexicalState;
		}

		#region Language

		/// <summary>
		/// Gets the language for which the lexical states belong to.
		/// </summary>
		/// <value>The language for which the lexical states belong to.</value>
		internal SyntaxLanguage Language {
			get {
				return this.language;
			}
		}
		#endregion
		
		#region ParentLexicalState

		/// <summary>
		/// Gets the parent lexical state which the lexical states are child lexical states of.
		/// </summary>
		/// <value>The parent lexical state which the lexical states are child lexical states of.</value>
		internal ILexicalState ParentLexicalState {
			get {
				return this.parentLexicalState;
			}
		}
		#endregion

		#region Add

		/// <summary>
		/// Adds the specified lexical state to the end of the collection.
		/// </summary>
		/// <param name="lexicalState">The lexical state to add.</param>
		/// <returns>The 0-based index where the lexical state was added.</returns>
		public int Add(ILexicalState lexicalState) {
			// The index is looked up by key because Insert may replace an existing entry in place
			// instead of appending.
			this.Insert(this.InnerList.Count, lexicalState);
			return this.IndexOf(lexicalState.Key);
		}
		#endregion

		#region Clear

		/// <summary>
		/// Removes all lexical states.
		/// </summary>
		public void Clear() {
			base.ClearCore();
		}
		#endregion

		#region Insert

		/// <summary>
		/// Inserts the specified lexical state into the collection at the specified 0-based index.
		/// </summary>
		/// <param name="index">The 0-based index at which to insert the lexical state.</param>
		/// <param name="lexicalState">The lexical state to insert.</param>
		public void Insert(int index, ILexicalState lexicalState) {
			// Check for an existing item before adding
			int existingIndex = this.IndexOf(lexicalState.Key);
			// A duplicate key replaces the existing entry at its position, and the requested index
			// is ignored.
			if (existingIndex != -1) {
				base.SetCore(existingIndex, lexicalState);
			}
			else
				base.InsertCore(index, lexicalState);
		}
		#endregion

		#region Remove

		/// <summary>
		/// Removes the specified lexical state from the collection.
		/// </summary>
		/// <param name="lexicalState">The lexical state to remove.</param>
		public void Remove(ILexicalState lexicalState) {
			base.RemoveCore(lexicalState);
		}

		/// <summary>
		/// Removes the lexical state at the specified 0-based index.
		/// </summary>
		/// <param name="index">The 0-based index of the lexical state to remove.</param>
		public void RemoveAt(int index) {
			base.RemoveAtCore(index);
		}
		#endregion

		#region Properties

		#region this

		/// <summary>
		/// Gets the lexical state at the specified 0-based index.
		/// </summary>
		public ILexicalState this[int index] {
			get {
				return (ILexicalState)base.InnerList[index];
			}
		}
		#endregion

		#region this[string key]

		/// <summary>
		/// Gets the lexical state with the specified key.
		/// </summary>
		/// <value>The lexical state in the item with the specified key.</value>
		public ILexicalState this[string key] {
			get {
				// Returns null when the key is missing.
				int index = this.IndexOf(key);
				if (index != -1)
					return this[index];
				return null;
			}
		}
		#endregion

		#endregion

	}

}
