using System;
using System.Collections;
using System.Diagnostics;
using System.Text;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Manages a wrapper for a container's AST node list where only nodes matching a specific context become visible externally.
	/// </summary>
	[DebuggerDisplay("Count = {Count}")]
	public class AstNodeListWrapper : IAstNodeList {
		/// <summary>
		/// Holds no nodes of its own. Every member reads the parent's ChildNodes live.
		/// </summary>
		private int contextID;
		private IAstNode parentNode;
		
		#region Constructor
		/// <summary>
		/// Initializes a new instance of the <see cref="AstNodeListWrapper"/> class.
		/// </summary>
		/// <param name="parentNode">The parent AST node.</param>
		/// <param name="contextID">The context ID.</param>
		public AstNodeListWrapper(IAstNode parentNode, int contextID) {
			this.parentNode = parentNode;
			this.contextID = contextID;
		}
		#endregion
		
		#region Add
		/// <summary>
		/// Adds an object to the end of the collection.
		/// </summary>
		/// <param name="value">The object to add to the collection.</param>
		/// <returns>The index where the value was added.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="value"/> is a null reference.</exception>
		public int Add(IAstNode value) {
			// The returned index is the position in the parent's full list, not in this filtered
			// view.
			return parentNode.ChildNodes.Add(value, contextID);
		}
		#endregion
		
		#region AddRange
		/// <summary>
		/// Adds an array of AST nodes to the end of the collection.
		/// </summary>
		/// <param name="values">An array of AST nodes to add to the collection.</param>
		/// <exception cref="ArgumentNullException"><paramref name="values"/> is a null reference.</exception>
		public void AddRange(IAstNode[] values) {
			parentNode.ChildNodes.AddRange(values, contextID);
		}
		#endregion
		
		#region Clear
		/// <summary>
		/// Removes all items from the collection.
		/// </summary>
		public void Clear() {
			// The ChildNodeCount check avoids creating an empty child list on the parent.
			if (parentNode.ChildNodeCount > 0)
				parentNode.ChildNodes.Clear(contextID);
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
			// Throws when value is null and the parent has children.
			return ((parentNode.ChildNodeCount > 0) && (value.ContextID == contextID) && (parentNode.ChildNodes.Contains(value)));
		}
		#endregion
		
		#region CopyTo
		/// <summary>
		/// Copies all the elements of the collection to a one-dimensional <see cref="T:System.Array"/>, starting at the specified index of the target array.
		/// </summary>
		/// <param name="array">The one-dimensional <see cref="T:System.Array"/> that is the destination of the elements copied from the collection. The <see cref="T:System.Array"/> must have zero-based indexing.</param>
		/// <param name="arrayIndex">The zero-based index in <paramref name="array"/> at which copying begins.</param>
		/// <exception cref="T:System.ArgumentNullException">
		/// <paramref name="array"/> is a null reference (Nothing in Visual Basic).</exception>
		/// <exception cref="T:System.ArgumentOutOfRangeException">
		/// <paramref name="arrayIndex"/> is less than zero.</exception>
		/// <exception cref="T:System.InvalidCastException">
		/// <para>
		/// The type of the source <see cref="T:System.Collections.CollectionBase"/> cannot be cast automatically to the type of the destination <paramref name="array"/>.
		/// </para>
		/// </exception>
		/// <exception cref="T:System.ArgumentException">
		/// <para>
		/// <paramref name="arrayIndex"/> is equal to or greater than the length of <paramref name="array"/>.
		/// </para>
		/// <para>
		/// -or-
		/// </para>
		/// <para>
		/// The number of elements in <paramref name="array"/> to copy is greater than the available space from <paramref name="arrayIndex"/> to the end of the destination <paramref name="array"/>.
		/// </para>
		/// </exception>
		public void CopyTo(Array array, int arrayIndex) {
			IAstNode[] nodes = this.ToArray();
			// Copies a snapshot of the matching nodes into the target array.
			Array.Copy(nodes, 0, array, arrayIndex, nodes.Length);
		}
		#endregion
		
		#region Count
		/// <summary>
		/// Gets the number of elements contained in the <see cref="AstNodeListWrapper"/>.
		/// </summary>
		public int Count {
			get {
				if (parentNode.ChildNodeCount > 0)
					return parentNode.ChildNodes.GetCount(contextID);
				else
					return 0;
			}
		}
		#endregion
		
		#region GetEnumerator
		/// <summary>
		/// Returns an enumerator that can iterate through a collection.
		/// </summary>
		/// <returns>
		/// An <see cref="T:System.Collections.IEnumerator"/> that can be used to iterate through the collection.
		/// </returns>
		public IEnumerator GetEnumerator() {
			// Enumerates a snapshot, so changing the parent's list during iteration does not
			// throw.
			return this.ToArray().GetEnumerator();
		}
		#endregion
		
		#region IndexOf
		/// <summary>
		/// Determines the index of a specific value in the collection.
		/// </summary>
		/// <param name="value">The object to locate in the collection.</param>
		/// <returns>The index of value if it is found in the list; otherwise, -1.</returns>
		public int IndexOf(IAstNode value) {
			// The returned index is the position within the filtered view.
			if ((parentNode.ChildNodeCount > 0) && (value.ContextID == contextID))
				return Array.IndexOf(this.ToArray(), value);
			return -1;
		}
		#endregion
		
		#region IsFixedSize
		/// <summary>
		/// Gets a value indicating whether the collection has a fixed size.
		/// </summary>
		/// <returns>true if the collection has a fixed size; otherwise, false.</returns>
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
		/// <returns>true if the collection is read-only; otherwise, false.</returns>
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
		/// <returns>true if access to the collection is synchronized (thread safe); otherwise, false.</returns>
		public bool IsSynchronized {
			get {
				// Reading ChildNodes here creates the parent's list if it does not exist yet.
				return parentNode.ChildNodes.Count > 0 ? parentNode.ChildNodes.IsSynchronized : false;
			}
		}
		#endregion
		
		#region ParentNode
		/// <summary>
		/// Gets the parent AST node.
		/// </summary>
		/// <value>The parent AST node.</value>
		public IAstNode ParentNode {
			get {
				return parentNode;
			}
		}
		#endregion
		
		#region Remove
		/// <summary>
		/// Removes the <paramref name="value"/> if it matches the context of this wrapper.
		/// </summary>
		/// <param name="value">The value to remove from the collection.</param>
		/// <exception cref="ArgumentException">The value is not found in the collection.</exception>
		public void Remove(IAstNode value) {
			// Nodes with another context are ignored. A node with this context that is not in the
			// list makes the parent's Remove throw.
			if ((parentNode.ChildNodeCount > 0) && (value.ContextID == contextID))
				parentNode.ChildNodes.Remove(value);
		}
		#endregion
		
		#region SyncRoot
		/// <summary>
		/// Gets an object that can be used to synchronize access to the collection.
		/// </summary>
		/// <returns>An object that can be used to synchronize access to the collection.</returns>
		public object SyncRoot {
			get {
				// Reading ChildNodes here creates the parent's list if it does not exist yet.
				return parentNode.ChildNodes.SyncRoot;
			}
		}
		#endregion
		
		#region this[int]
		/// <summary>
		/// Gets the element at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index of the element to get.</param>
		/// <value>The element at the specified index, or a null reference if none is found.</value>
		public IAstNode this[int index] {
			get {
				// Returns null, not an exception, when no matching node has that index.
				if (parentNode.ChildNodeCount > 0)
					return parentNode.ChildNodes[index, contextID];
				else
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
			if (parentNode.ChildNodeCount > 0)
				return parentNode.ChildNodes.ToArray(contextID);
			else
				return new IAstNode[0];
		}
		#endregion
		
		#region ToString
		/// <summary>
		/// Returns a string that represents the current object. 
		/// </summary>
		/// <returns>A string that represents the parent object.</returns>
		public override string ToString() {
			StringBuilder result = new StringBuilder("AstNodeListWrapper");

			// With no children, only the type name is returned, without brackets.
			if (parentNode.ChildNodeCount > 0) {
				result.Append("[");

				IAstNode[] nodes = parentNode.ChildNodes.ToArray(contextID);
				for (int i = 0; i < nodes.Length; i++) {
					if (i > 0) result.Append(", ");

					// Shows at most four nodes. Six matches render as "AstNodeListWrapper[a, b, c,
					// d, ...]".
					if (i > 3) {
						result.Append("...");
						break;
					}

					result.Append(nodes[i].ToString());
				}

				result.Append("]");
			}

			return result.ToString();
		}
		#endregion
		
	}

}
