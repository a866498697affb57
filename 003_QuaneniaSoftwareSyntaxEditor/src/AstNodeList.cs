using System;
using System.Collections;
using System.Diagnostics;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Represents a list of <see cref="IAstNode"/> objects.
	/// </summary>
	[DebuggerDisplay("Count = {Count}")]
	public class AstNodeList : IAstNodeList {

		/// <summary>
		/// Created on first use through InnerList.
		/// </summary>
		private ArrayList list;
		/// <summary>
		/// May be null. The list then stores nodes without touching their ParentNode or ContextID.
		/// </summary>
		private IAstNode parentNode;

		#region Constructor
		/// <summary>
		/// Initializes a new instance of the <see cref="AstNodeList"/> class.
		/// </summary>
		public AstNodeList(IAstNode parentNode) {
			this.parentNode = parentNode;
		}
		#endregion
		
		#region Add

		/// <summary>
		/// Adds the specified node to the end of the collection.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>The index of the added value.</returns>
		public int Add(IAstNode value) {
			return this.Add(value, AstNodeBase.UnknownContextID);
		}

		/// <summary>
		/// Adds the specified node to the end of the collection.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="contextID">The context ID to assign to the child AST node.</param>
		/// <returns>The index of the added value.</returns>
		public int Add(IAstNode value, int contextID) {
			// The count taken before inserting equals the position of the appended node.
			int index = this.InnerList.Count;
			this.Insert(index, value, contextID);
			return index;
		}
		#endregion

		#region AddRange

		/// <summary>
		/// Adds the range of nodes to the end of the collection.
		/// </summary>
		/// <param name="values">The values to add.</param>
		public void AddRange(IAstNode[] values) {
			this.AddRange(values, AstNodeBase.UnknownContextID);
		}

		/// <summary>
		/// Adds the range of nodes to the end of the collection.
		/// </summary>
		/// <param name="values">The values to add.</param>
		/// <param name="contextID">The context ID to assign to the child AST nodes.</param>
		public void AddRange(IAstNode[] values, int contextID) {
			// Nodes are added one at a time. A null element throws after the earlier elements have
			// already been added.
			for (int i = 0; i < values.Length; i++)
				this.Add(values[i], contextID);
		}
		#endregion
		
		#region Clear

		/// <summary>
		/// Removes all items from the collection.
		/// </summary>
		public void Clear() {
			// Removes from the end so the remaining indexes stay valid, and each node is detached
			// through RemoveAt.
			for (int i = this.InnerList.Count - 1; i >= 0; i--)
				this.RemoveAt(i);
		}

		/// <summary>
		/// Removes only child AST nodes with the specified context ID.
		/// </summary>
		/// <param name="contextID">The context ID.</param>
		public void Clear(int contextID) {
			// Iterates backwards so removals do not shift entries that have not been checked yet.
			for (int i = this.InnerList.Count - 1; i >= 0; i--)
				if (this[i].ContextID == contextID) this.RemoveAt(i);
		}
		#endregion
		
		#region Contains

		/// <summary>
		/// Determines whether the collection contains a specific value.
		/// </summary>
		/// <param name="value">The object to locate in the collection.</param>
		/// <returns>
		/// <c>true</c> if the value is found in the collection; otherwise <c>false</c>.
		/// </returns>
		public bool Contains(IAstNode value) {
			return this.IndexOf(value) != -1;
		}
		#endregion
		
		#region Count

		/// <summary>
		/// Gets the number of elements contained in the collection.
		/// </summary>
		/// <value>The number of elements contained in the collection.</value>
		public int Count {
			get {
				return this.InnerList.Count;
			}
		}
		#endregion

		#region CopyTo

		/// <summary>
		/// Copies the elements of the entire collection to a compatible one-dimensional array, starting at the specified index of the target array.
		/// </summary>
		/// <param name="array">The one-dimensional <see cref="T:System.Array"/> that is the destination of the elements copied from collection. The array must have zero-based indexing.</param>
		/// <param name="arrayIndex">The zero-based index in array at which copying begins.</param>
		/// <exception cref="ArgumentNullException"><paramref name="array"/> is a null reference.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="arrayIndex"/> is less than zero.</exception>
		/// <exception cref="ArgumentException"><paramref name="arrayIndex"/> is equal to or greater than the length of <paramref name="array"/>.-or-The number of elements in the source collection is greater than the available space from index to the end of the destination array.</exception>
		public void CopyTo(Array array, int arrayIndex) {
			this.InnerList.CopyTo(array, arrayIndex);
		}
		#endregion
		
		#region GetCount

		/// <summary>
		/// Gets the number of child AST nodes matching the context ID.
		/// </summary>
		/// <param name="contextID">The context ID.</param>
		/// <returns>The number of child AST nodes matching the context ID.</returns>
		public int GetCount(int contextID) {
			int result = 0;
			foreach(IAstNode node in this) {
				if (node.ContextID == contextID)
					result++;
			}

			return result;
		}
		#endregion
		
		#region GetEnumerator

		/// <summary>
		/// Returns an enumerator that can iterate through the collection.
		/// </summary>
		/// <returns>
		/// An <see cref="T:System.Collections.IEnumerator"/> that can be used to iterate through the collection.
		/// </returns>
		public IEnumerator GetEnumerator() {
			// Enumerates the live ArrayList, so changing the list during a foreach throws.
			return this.InnerList.GetEnumerator();
		}
		#endregion
		
		#region IndexOf

		/// <summary>
		/// Determines the index of a specific value in the collection.
		/// </summary>
		/// <param name="value">The object to locate in the collection.</param>
		/// <returns>The index of the value if it is found in the list; otherwise, -1.</returns>
		public int IndexOf(IAstNode value) {
			return this.InnerList.IndexOf(value);
		}

		/// <summary>
		/// Determines the index of the first child node matching the context ID.
		/// </summary>
		/// <param name="contextID">The context ID.</param>
		/// <returns>The index of the first child node matching the context ID, if found; otherwise -1.</returns>
		public int IndexOf(int contextID) {
			// Returns the first match in list order.
			for (int i = 0; i < this.InnerList.Count; i++)
				if (this[i].ContextID == contextID) return i;
			return -1;
		}
		#endregion
		
		#region InnerList

		/// <summary>
		/// Gets an inner list.
		/// </summary>
		/// <value>An inner list.</value>
		protected ArrayList InnerList {
			get {
				if (list == null) list = new ArrayList();
				return list;
			}
		}
		#endregion
		
		#region Insert

		/// <summary>
		/// Inserts an element into the collection at the specified index.
		/// </summary>
		/// <param name="index">This <c>index</c> is used to compute the index to insert the value.</param>
		/// <param name="value">The value to place in the collection.</param>
		public void Insert(int index, IAstNode value) {
			this.Insert(index, value, AstNodeBase.UnknownContextID);
		}

		/// <summary>
		/// Inserts an element into the collection at the specified index.
		/// </summary>
		/// <param name="index">This <c>index</c> is used to compute the index to insert the value.</param>
		/// <param name="value">The value to place in the collection.</param>
		/// <param name="contextID">The context ID to assign to the child AST node.</param>
		public void Insert(int index, IAstNode value, int contextID) {
			if (value == null) throw new ArgumentNullException("Value");
			// An index equal to Count appends.
			if ((index < 0) || (index > this.InnerList.Count)) throw new ArgumentOutOfRangeException("index");
			
			// Add the node
			this.InnerList.Insert(index, value);
			// The node is not removed from any list it already belongs to. Only its ParentNode is
			// overwritten.
			if (parentNode != null) {
				// Tell the node that we are its parent
				value.ParentNode = parentNode;
				// The context ID is assigned only when this list has an owner, and the same
				// context ID may be shared by several children.
				value.ContextID = contextID;
			}
		}
		#endregion
		
		#region IsFixedSize

		/// <summary>
		/// Gets a value indicating whether the collection has a fixed size.
		/// </summary>
		/// <value>
		/// <c>true</c> if the collection has a fixed size; otherwise, <c>false</c>.
		/// </value>
		public bool IsFixedSize {
			get {
				return false;
			}
		}
		#endregion

		#region IsReadOnly

		/// <summary>
		/// Gets a value indicating whether the collection is read-only.
		/// </summary>
		/// <value>
		/// <c>true</c> if the collection is read-only; otherwise, <c>false</c>.
		/// </value>
		public bool IsReadOnly {
			get {
				return false;
			}
		}
		#endregion
		
		#region IsSynchronized
		
		/// <summary>
		/// Gets a value indicating whether access to the collection is synchronized (thread safe).
		/// </summary>
		/// <value>
		/// <c>true</c> if access to the collection is synchronized (thread safe); otherwise, <c>false</c>.
		/// </value>
		public bool IsSynchronized {
			get {
				return this.InnerList.IsSynchronized;
			}
		}
		#endregion

		#region ParentNode
		/// <summary>
		/// Gets the parent node.
		/// </summary>
		/// <value>The parent node.</value>
		public IAstNode ParentNode {
			get {
				return parentNode;
			}
		}
		#endregion

		#region Remove

		/// <summary>
		/// Removes the first occurrence of a specific value from the collection.
		/// </summary>
		/// <param name="value">The value to remove the first occurrence of in the collection.</param>
		/// <exception cref="ArgumentException">The value is not found in the collection.</exception>
		public void Remove(IAstNode value) {
			int index = this.InnerList.IndexOf(value);
			// Throws ArgumentException when the node is absent, rather than ignoring it.
			if (index < 0) throw new ArgumentException();
			this.RemoveAt(index);
		}

		/// <summary>
		/// Removes the collection item at the specified index.
		/// </summary>
		/// <param name="index">The 0-based index of the collection item to remove.</param>
		public void RemoveAt(int index) {
			// Removing detaches an owned node by clearing its parent and resetting its context to
			// UnknownContextID.
			IAstNode node = this.InnerList[index] as IAstNode;
			this.InnerList.RemoveAt(index);
			if (parentNode != null) {
				node.ParentNode = null;
				node.ContextID = AstNodeBase.UnknownContextID;
			}
		}
		#endregion
		
		#region Replace

		/// <summary>
		/// Removes all child nodes matching the <c>contextID</c> and adds the specified node to the collection.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="contextID">The context ID to assign to the child AST node.</param>
		public void Replace(IAstNode value, int contextID) {
			// Passing null just clears every node with that context.
			this.Clear(contextID);
			if (value != null)
				this.Add(value, contextID);
		}
		#endregion

		#region SortByStartOffset

		/// <summary>
		/// Sorts the child nodes by their starting offsets.
		/// </summary>
		public void SortByStartOffset() {
			// ArrayList.Sort is not stable, so ties on the start offset are broken by Key to give
			// a repeatable order.
			this.InnerList.Sort(new AstNodeBaseStartOffsetComparer());
		}

		private class AstNodeBaseStartOffsetComparer : IComparer {

			/// <summary>
			/// Compares two AST nodes by their starting offsets, and by their keys when the offsets are equal.
			/// </summary>
			/// <param name="x">The first AST node to compare.</param>
			/// <param name="y">The second AST node to compare.</param>
			/// <returns>
			/// A 32-bit signed integer that indicates the relative order of the two nodes.
			/// </returns>
			public int Compare(object x, object y) {
				// Key defaults to the full type name, so nodes with equal starts are ordered by
				// type name.
				if (((IAstNode)x).StartOffset != ((IAstNode)y).StartOffset)
					return ((IAstNode)x).StartOffset.CompareTo(((IAstNode)y).StartOffset);
				else
					return ((IAstNode)x).Key.CompareTo(((IAstNode)y).Key);
			}

		}
		#endregion
		
		#region SyncRoot
		
		/// <summary>
		/// Gets an object that can be used to synchronize access to the collection.
		/// </summary>
		/// <value>An object that can be used to synchronize access to the collection.</value>
		public object SyncRoot {
			get {
				return this.InnerList.SyncRoot;
			}
		}
		#endregion
		
		#region this[int]
		
		/// <summary>
		/// Gets the element at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index of the element to get.</param>
		/// <value>The element at the specified index.</value>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is less than zero.-or-<paramref name="index"/> is equal to or greater than collection count.</exception>
		public IAstNode this[int index] {
			get {
				return (IAstNode)(this.InnerList[index]);
			}
		}
		#endregion

		#region this[int][contextID]

		/// <summary>
		/// Gets the child node at the specified context ID.
		/// </summary>
		/// <value>The child node at the specified context ID.</value>
		public IAstNode this[int index, int contextID] {
			get {
				// The index counts only matching nodes. With contexts [5, 1, 5], the index 1 for
				// context 5 returns the third node. Out-of-range indexes return null and do not
				// throw.
				int i = 0;
				foreach (IAstNode node in this) {
					if (node.ContextID == contextID) {
						if (i++ == index)
							return node;
					}
				}
				return null;
			}
		}
		#endregion

		#region ToArray
		
		/// <summary>
		/// Copies the elements of the collection to an array.
		/// </summary>
		/// <returns>An array that contains copies of the elements of the collection.</returns>
		public IAstNode[] ToArray() {
			return (IAstNode[])this.InnerList.ToArray(typeof(IAstNode));
		}

		/// <summary>
		/// Returns an array containing nodes matching the context ID.
		/// </summary>
		/// <param name="contextID">The context ID.</param>
		/// <returns>An array containing nodes matching the context ID.</returns>
		public IAstNode[] ToArray(int contextID) {
			// The first pass counts the matches so the array is sized exactly. The second pass
			// fills it.
			IAstNode[] result = new IAstNode[this.GetCount(contextID)];
			int index = 0;
			foreach (IAstNode node in this) {
				if (node.ContextID == contextID)
					result[index++] = node;
			}
			return result;
		}
		#endregion

	}

}
