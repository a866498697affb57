using QuaneniaSoftware.ComponentModel;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a collection of <see cref="ILexicalScope"/> objects.
	/// </summary>
	public class LexicalScopeCollection : LogicalTreeNodeCollection {

		/// <summary>
		/// Initializes a new instance of the <see cref="LexicalScopeCollection"/> class.
		/// </summary>
		public LexicalScopeCollection()
			: this(null) {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="LexicalScopeCollection"/> class.
		/// </summary>
		/// <param name="owner">The owner.</param>
		public LexicalScopeCollection(ILogicalTreeNode owner)
			: base(owner) {
		}

		#region Add

		/// <summary>
		/// Adds the specified lexical scope to the end of the collection.
		/// </summary>
		/// <param name="lexicalScope">The lexical scope to add.</param>
		/// <returns>The 0-based index where the lexical scope was added.</returns>
		public int Add(ILexicalScope lexicalScope) {
			// Parenting of the scope is left to the base collection.
			return base.AddCore(lexicalScope);
		}
		#endregion

		#region Clear

		/// <summary>
		/// Removes all lexical scopes.
		/// </summary>
		public void Clear() {
			base.ClearCore();
		}
		#endregion

		#region Insert

		/// <summary>
		/// Inserts the specified lexical scope into the collection at the specified 0-based index.
		/// </summary>
		/// <param name="index">The 0-based index at which to insert the lexical scope.</param>
		/// <param name="lexicalScope">The lexical scope to insert.</param>
		public void Insert(int index, ILexicalScope lexicalScope) {
			base.InsertCore(index, lexicalScope);
		}
		#endregion

		#region LexicalState

		/// <summary>
		/// Gets the lexical state for which the scopes belong to.
		/// </summary>
		/// <value>The lexical state for which the scopes belong to.</value>
		public ILexicalState LexicalState {
			get {
				// Null when the owner is not an ILexicalState.
				return base.OwnerCore as ILexicalState;
			}
		}
		#endregion

		#region Remove

		/// <summary>
		/// Removes the specified lexical scope from the collection.
		/// </summary>
		/// <param name="lexicalScope">The lexical scope to remove.</param>
		public void Remove(ILexicalScope lexicalScope) {
			base.RemoveCore(lexicalScope);
		}

		/// <summary>
		/// Removes the lexical scope at the specified 0-based index.
		/// </summary>
		/// <param name="index">The 0-based index of the lexical scope to remove.</param>
		public void RemoveAt(int index) {
			base.RemoveAtCore(index);
		}
		#endregion

		#region Properties

		#region this

		/// <summary>
		/// Gets the lexical scope at the specified 0-based index.
		/// </summary>
		public ILexicalScope this[int index] {
			get {
				// An item that is not an ILexicalScope throws InvalidCastException here.
				return (ILexicalScope)base.InnerList[index];
			}
		}
		#endregion

		#endregion

	}
}
