using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;


namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a node within an outlining tree.
	/// </summary>
	public class OutliningNode : IComparable, IEnumerable {

		// Constants
		internal const string DefaultCollapsedText = "...";
		/// <summary>
		/// An end offset of -1 marks an open node, which has no end of its own and borrows its
		/// parent's EndOffset.
		/// </summary>
		private  const int NoEndOffset = -1;

		// Private fields
		private ArrayList				childNodes;
		private string					collapsedText;
		private Document				document;
		private bool					expanded = true;
		private int						index;
		private OutliningNode			parentNode;
		private IOutliningNodeParseData	parseData;
		private int						startOffset;
		/// <summary>
		/// A new node starts open until an end offset is given.
		/// </summary>
		private int						endOffset = NoEndOffset;



		/// <summary>
		/// Creates a new OutliningNode instance.
		/// </summary>
		/// <param name="document">The parent <see cref="Document"/>.</param>
		internal OutliningNode(Document document) : this(document, null, NoEndOffset, NoEndOffset) {}

		/// <summary>
		/// Creates a new OutliningNode instance.
		/// </summary>
		/// <param name="document">The parent <see cref="Document"/>.</param>
		/// <param name="parseData">An <see cref="IOutliningNodeParseData"/>.</param>
		/// <param name="startOffset">The node start offset.</param>
		/// <param name="endOffset">The node end offset.</param>
		private OutliningNode(Document document, IOutliningNodeParseData parseData, int startOffset, int endOffset) {
			// Initialize
			this.document = document;
			this.parseData = parseData;
			this.startOffset = startOffset;
			this.endOffset = endOffset;
			// Children are kept sorted by start offset, and each child's index field must match
			// its slot; BinarySearch and FindNode depend on this order.
			this.childNodes = new ArrayList(0);
		}

		/// <summary>
		/// Adds an outlining node to an outlining tree.
		/// </summary>	
		/// <param name="rootNode">The root <see cref="OutliningNode"/>.</param>
		/// <param name="parseData">An <see cref="IOutliningNodeParseData"/>.</param>
		/// <param name="startOffset">The node start offset.</param>
		internal static OutliningNode Add(OutliningNode rootNode, IOutliningNodeParseData parseData, int startOffset) {
			// Remove any descendant nodes that already start at the same place (eliminating hidden duplication when span extension causes a full reparse)
			rootNode.RemoveDescendantsAtOffset(startOffset);

			// Create a new node
			OutliningNode newNode = new OutliningNode(rootNode.Document, parseData, startOffset, NoEndOffset);

			// Find an existing node in the tree that contains the new node's start offset
			OutliningNode node = rootNode.FindNodeRecursive(startOffset);
			// The open node goes under the deepest node containing its start, and later siblings
			// fully inside its range become its children.
			int index;
			if (node != null)
				// Add the node, or descendants of the node, to the existing node found
				index = node.AddCore(newNode, true);
			else
				// Add the node, or descendants of the node, to the root node
				index = rootNode.AddCore(newNode, true);

			// Loop in order to move the node's adjacent, subsequent nodes as children nodes of the newly added node, as necessary
			index++;
			// The loop index is not advanced on purpose: each SetParentNode takes the sibling at
			// this slot away, so the next sibling moves into it.
			while (index < newNode.ParentNode.Count) {
				// Check for a node that is not a descendant of the node that is being added
				if (!newNode.Contains(newNode.ParentNode[index].TextRange))
					break;

				// Move the node, and its descendants, to be a descendant of the new node
				newNode.ParentNode[index].SetParentNode(newNode);
			}

			return newNode;
		}

		/// <summary>
		/// Adds an outlining node to an outlining tree.
		/// </summary>	
		/// <param name="rootNode">The root <see cref="OutliningNode"/>.</param>
		/// <param name="parseData">An <see cref="IOutliningNodeParseData"/>.</param>
		/// <param name="startOffset">The node start offset.</param>
		/// <param name="endOffset">The node end offset.</param>
		[SuppressMessage("Microsoft.GeneratedCodeAnalysis", "CA1502:AvoidExcessiveComplexity")]
		internal static OutliningNode Add(OutliningNode rootNode, IOutliningNodeParseData parseData, int startOffset, int endOffset) {
			// Validate offsets
			if ((endOffset != NoEndOffset) && (startOffset >= endOffset))
				throw new ApplicationException("The node cannot be closed at an end offset that occurs before the node's start offset.");

			// Remove any descendant nodes that already start at the same place (eliminating hidden duplication when span extension causes a full reparse)
			rootNode.RemoveDescendantsAtOffset(startOffset);

			// Create a new node
			OutliningNode newNode = new OutliningNode(rootNode.Document, parseData, startOffset, endOffset);

			// Find an existing node in the tree that contains the new node's start offset
			OutliningNode node = rootNode.FindNodeRecursive(startOffset);
			// When the new node ends after an ancestor of its start point, that ancestor is
			// stripped out with its children kept, so the longer node can hold them.
			int index;
			if (node != null) {
				// Mark the new node as a new parent of all nodes due to its size
				OutliningNode newParentNode = node;
				while (!newParentNode.IsRoot) {
					if (newParentNode.EndOffset < endOffset) {
						// Strip out the node so it's replaced by the new node
						OutliningNode extractParentNode = newParentNode.ParentNode;
						extractParentNode.RemoveCore(newParentNode, extractParentNode);

						// Try again with the parent
						newParentNode = extractParentNode;
					}
					else
						// Try again with the parent
						newParentNode = newParentNode.ParentNode;
				}

				// Find an existing node in the tree that contains the new node's start offset
				node = rootNode.FindNodeRecursive(startOffset);

				// Check to make sure we still found a node (sometimes it gets stripped out or changed above)
				if (node != null)
					// Add the node, or descendants of the node, to the existing node found
					index = node.AddCore(newNode, true);
				else
					// Add the node, or descendants of the node, to the root node
					index = rootNode.AddCore(newNode, true);
			}
			else
				// Add the node, or descendants of the node, to the root node
				index = rootNode.AddCore(newNode, true);

			// Loop in order to move the node's adjacent, subsequent nodes as children nodes of the newly added node, as necessary
			index++;
			// A later sibling that starts inside the new node but ends outside it is removed with
			// its children moved up, because it can be neither a child nor a disjoint sibling. The
			// index again stays put because each pass takes away the sibling at this slot.
			while (index < newNode.ParentNode.Count) {
				// Check for a node that doesn't start within the node that is being added
				if (!newNode.Contains(newNode.ParentNode[index].StartOffset))
					break;
				
				// Check for a node that ends with the node that is being added
				if (newNode.Contains(newNode.ParentNode[index].EndOffset - 1))
					// Move the node, and its descendants, to be a descendant of the new node
					newNode.ParentNode[index].SetParentNode(newNode);
				else
					// This node represents a node that should be a sibling of the newly added node
					newNode.ParentNode.RemoveCore(newNode.ParentNode[index], newNode.ParentNode);
			}

			return newNode;
		}

		/// <summary>
		/// Clears an <see cref="OutliningNode"/>.
		/// </summary>
		/// <param name="node">The node to clear.</param>
		internal static void Clear(OutliningNode node) {
			// Only the root's child list is emptied; detached descendants keep their own children
			// and parent links.
			node.ClearCore();
		}

		/// <summary>
		/// Closes an outlining node.
		/// </summary>
		/// <param name="node">The <see cref="OutliningNode"/> to close.</param>
		/// <param name="endOffset">The new node end offset.</param>
		/// <exception cref="ApplicationException"><paramref name="endOffset"/> is not after the node start offset.</exception>
		[SuppressMessage("Microsoft.GeneratedCodeAnalysis", "CA1502:AvoidExcessiveComplexity")]
		internal static void Close(OutliningNode node, int endOffset) {
			// Validate node
			if (node.IsRoot)
				return;

			// Validate endOffset
			if (node.StartOffset >= endOffset)
				throw new ApplicationException("The node cannot be closed at an end offset that occurs before the node's start offset.");
			
			// Update the node tree
			node.CloseCore(node.ParentNode, endOffset);

			// Set the correct end offset in case the above didn't result in a tree-related object to get re-parented
			node.SetEndOffset(endOffset);
		}

		/// <summary>
		/// Opens a close outlining node.
		/// </summary>
		/// <param name="node">The <see cref="OutliningNode"/> to open.</param>
		internal static void Open(OutliningNode node) {
			// Validate node
			if ((node.IsRoot) || (node.IsOpen))
				return;

			// Mark as open
			node.SetEndOffset(NoEndOffset);

			// Move any forward nodes that are contained within the newly opened node
			int index = node.Index + 1;
			// The index stays fixed because each pass takes the sibling at this slot away. Once
			// open, the node's end is its parent's end, so every later sibling is pulled in under
			// the deepest node that contains its start.
			while (index < node.ParentNode.Count) {
				OutliningNode childNode = node.FindNodeRecursive(node.ParentNode[index].StartOffset);
				if (childNode != null)
					node.ParentNode[index].SetParentNode(childNode);
				else
					node.ParentNode[index].SetParentNode(node);
			}
		}

		/// <summary>
		/// Removes an outlining node.
		/// </summary>
		/// <param name="node">The <see cref="OutliningNode"/> to remove.</param>
		/// <param name="keepDescendants"><see langword="true"/> to move all child nodes to the parent node of the removed node; otherwise, <see langword="false"/>.</param>
		/// <returns>The parent <see cref="OutliningNode"/> or <see langword="null"/>.</returns>
		internal static OutliningNode Remove(OutliningNode node, bool keepDescendants) {
			// Validate node
			if (node.IsRoot)
				return null;

			// Remove the node
			OutliningNode parentNode = node.ParentNode;
			// Passing the parent as the target keeps the removed node's children in place; passing
			// null drops the whole subtree.
			parentNode.RemoveCore(node, (keepDescendants ? parentNode : null));
			return parentNode;
		}

		/// <summary>
		/// Compares the current object with another object of the same type.
		/// </summary>
		/// <param name="obj">An object to compare with this instance.</param>
		int IComparable.CompareTo(object obj) {
			// The comparison accepts either a boxed int or another node, which lets the child list
			// be binary-searched directly by an offset.
			int otherStartOffset;
			if (obj is int)
				otherStartOffset = (int)obj;
			else
				otherStartOffset = ((OutliningNode)obj).StartOffset;
				
			if (this.StartOffset < otherStartOffset)
				return -1;
			else {
				if (this.StartOffset > otherStartOffset)
					return 1;
				else
					return 0;
			}
		}

		/// <summary>
		/// Adds a child <see cref="OutliningNode"/> to the current instance.
		/// </summary>
		private int AddCore(OutliningNode childNode, bool changeIndices) {
			// When a node with the same start offset already exists, nothing is inserted and that
			// node's index is returned, but the parent field has already been set.
			childNode.parentNode = this;

			// Add the item
			if (this.childNodes.Count == 0) {
				// An empty list skips the search and takes the child at index 0.
				childNode.SetIndex(this.childNodes.Count);
				return this.childNodes.Add(childNode);
			}

			int index = this.childNodes.BinarySearch(childNode);
			if (index < 0) {
				// Sort into the list based on its startOffset
				index = ~index;
				childNode.SetIndex(index);
				this.childNodes.Insert(index, childNode);

				// Change the indices of subsequent children following the one that was just inserted
				if (changeIndices)
					this.ChangeIndices(index + 1, 1);
			}

			// Inserting with changeIndices false leaves the later siblings' index fields stale, so
			// the caller must reindex afterwards.
			return index;
		}

		/// <summary>
		/// Returns an index of the index of an outlining node.
		/// </summary>
		internal int BinarySearch(int offset) {
			int index = this.childNodes.BinarySearch(offset);
			// A miss returns the child just before the offset, or -1 if the offset comes before
			// every child. Example: with starts 10 and 30, offset 20 gives 0 and offset 5 gives
			// -1.
			if (index < 0)
				return (~index) - 1;

			return index;
		}
		
		/// <summary>
		/// Changes the index of all child <see cref="OutliningNode"/> instances after the specified index.
		/// </summary>
		private void ChangeIndices(int startIndex, int delta) {
			// This shifts the index fields only; the list itself is not moved.
			for (int i = startIndex; i < this.Count; i++)
				this[i].SetIndex(this[i].Index + delta);
		}

		/// <summary>
		/// Clears the current instance.
		/// </summary>
		private void ClearCore() {
			this.childNodes.Clear();
		}

		/// <summary>
		/// Closes the specified instance.
		/// </summary>
		private void CloseCore(OutliningNode closeParentNode, int endOffset) {
			// Move all nodes that occur after the close point outside the closed node
			for (int index = this.Count - 1; index >= 0; index--) {
				// Check the node start offset
				if (this[index].StartOffset >= endOffset) {
					// Move this node up one in the tree
					this[index].SetParentNode(closeParentNode);
				}
					// Handle matching last characters
				else if (this[index].StartOffset == endOffset - 1) {
					// Strip this node out and have the children and parent directly linked
					this.RemoveCore(this[index], closeParentNode);
				}	
					// Check the node end offset
				else if (this[index].EndOffset >= endOffset) {
					// Recurse down to the child node and handle the close there
					this[index].CloseCore(closeParentNode, endOffset);
					// The child ran past the new end, so it is reopened and from now on ends with
					// its parent.
					this[index].SetEndOffset(NoEndOffset);
				}
				else
					// Child nodes won't need to be checked since they start before this node here
					return;
			}
		}

		/// <summary>
		/// Collapses all descendent nodes.
		/// </summary>
		/// <param name="key">The key to use to filter <see cref="IOutliningNodeParseData"/> instances.</param>
		private void CollapseDescendantsCore(string key) {
			// Key null collapses every descendant; otherwise only nodes whose parse data key
			// matches are collapsed, but all nodes are still searched.
			for (int index = 0; index < this.Count; index++) {
				OutliningNode node = this[index];
				if (node != null) {
					if ((key == null) || ((node.ParseData != null) && (node.ParseData.Key == key)))
						node.Expanded = false;

					node.CollapseDescendantsCore(key);
				}
			}
		}

		/// <summary>
		/// Returns the next <see cref="OutliningNode"/> (if any) that occurs after the current instance.
		/// </summary>
		/// <param name="offset">The offset at which to search.</param>
		public OutliningNode FindNextNode(int offset) {
			// Try within this instance
			if (this.Contains(offset)) {
				// Get the child node that matches or that the offset would fit before
				int index = this.BinarySearch(offset);
				// A -1 from BinarySearch means the offset comes before every child, so the scan
				// starts at child 0.
				if (index < 0)
					index = 0;

				// Get the start offset and node
				while (index < this.Count) {
					if (this[index].StartOffset >= offset)
						// Return the node
						return this[index];

					// Up the index
					index++;
				}
			}

			// Walk up the tree until a sibling is found in which the offset fits between
			OutliningNode node = this;
			// When no child fits, the search climbs up and returns the first later sibling of an
			// ancestor that starts at or after the offset.
			while (!node.IsRoot) {
				// Get the index of the node within the parent node
				int index = node.Index;

				// Verify the current instance wasn't the last node for the parent node
				// And verify if the node after the current instance starts after the offset
				if ((index < node.ParentNode.Count - 1) && (node.ParentNode[index + 1].StartOffset >= offset))
					return node.ParentNode[index + 1];

				// Continue up the tree
				node = node.ParentNode;
			}

			return null;
		}

		/// <summary>
		/// Returns a <see langword="String"/> value to display to the user when the current node is collapsed.
		/// </summary>
		internal string GetCollapsedText() {
			// Determine what text should be displayed
			if ((this.collapsedText != null) && (this.collapsedText.Length > 0))
				return this.collapsedText;

			// Return the default collapsed text
			return DefaultCollapsedText;
		}

		/// <summary>
		/// Reindexes all the child nodes of the current instance.
		/// </summary>
		private void ReindexChildNodes() {
			for (int i = 0; i < this.Count; i++)
				this[i].SetIndex(i);
		}

		/// <summary>
		/// Removes a child node from the current instance.
		/// </summary>
		private void RemoveCore(OutliningNode childNode, OutliningNode moveToParentNode) {
			// A node that is not a child of this node is left alone.
			if (childNode.ParentNode != this)
				return;

			int index = childNode.Index;
			if (moveToParentNode != null) {
				// Move the children to the specified parent (usually the parent node of the removed node)
				this.childNodes.Remove(childNode); 
				childNode.parentNode = null;

				// When moveToParentNode is the child itself, as SetParentNode does, only the slot
				// is taken away and the child keeps its subtree.
				if (moveToParentNode != childNode) {
					for (int i = 0; i < childNode.Count; i++) {
						// The index set here is temporary; the full reindex after the loop fixes
						// every sibling of the target.
						childNode[i].SetIndex(index + i);
						moveToParentNode.AddCore(childNode[i], false);
					}

					moveToParentNode.ReindexChildNodes();
				}
				else
					this.ChangeIndices(index, -1);
			}
			else {
				// Completely remove the removed node and descendants
				childNode.ClearCore();
				this.childNodes.Remove(childNode);
				childNode.parentNode = null;
				this.ChangeIndices(index, -1);
			}
		}

		/// <summary>
		/// Removes all descendant nodes that start at the specified offset.
		/// </summary>
		private void RemoveDescendantsAtOffset(int offset) {
			// Get the deepest node containing the offset
			OutliningNode node = this.FindNodeRecursive(offset);
			// An offset inside no node leaves nothing to remove.
			if (node == null)
				return;

			// Loop while removing the node and checking parent nodes that also start on the offset.
			OutliningNode parentNode = node.ParentNode;
			while (parentNode != null) {
				// Check for the node starting at (or immediately before) the offset
				if ((node.StartOffset == offset) || (node.EndOffset - 1== offset)) {
					// Remove the node
					parentNode.RemoveCore(node, parentNode);

					// Cascade into the next node
					node = parentNode;
					parentNode = node.ParentNode;
				}
				else
					break;
			}
		}

		/// <summary>
		/// Sets the ending offset for the current node.
		/// </summary>
		private void SetEndOffset(int endOffset) {
			this.endOffset = endOffset;
		}

		/// <summary>
		/// Sets the value indicating if the node is expanded (true) or collapsed (false).
		/// </summary>
		/// <param name="expanded"><c>true</c> if the node is expanded, <c>false</c> if it's collapsed.</param>
		/// <remarks>
		/// This method doesn't notify the parent <see cref="Document"/> when the value is changed.
		/// </remarks>
		internal void SetExpanded(bool expanded) {
			this.expanded = expanded;
		}

		/// <summary>
		/// Sets the node index.
		/// </summary>
		private void SetIndex(int index) {
			this.index = index;
		}

		/// <summary>
		/// Sets the parent node.
		/// </summary>
		private void SetParentNode(OutliningNode parentNode) {
			// The node is taken from its old parent with its children kept, and then added by
			// start offset under the new parent.
			this.parentNode.RemoveCore(this, this);
			parentNode.AddCore(this, true);
		}

		/// <summary>
		/// Updates the node settings to reflect a deletion in the <see cref="Document"/>.
		/// </summary>
		/// <param name="offset">The offset affected.</param>
		/// <param name="length">The length, in document text, that was affected.</param>
		/// <returns><b>true</b> if the node was deleted; otherwise, <b>false</b>.</returns>
		internal bool UpdateForDeletion(int offset, int length) {
			if (!this.IsRoot) {
				// Only Automatic and Manual modes shift offsets; in other modes only the
				// parent-bound checks below run.
				switch (this.document.Outlining.Mode) {
					case OutliningMode.Automatic:	// Keep singular nodes
					case OutliningMode.Manual: {
						// Check offset
						if (offset <= this.StartOffset) {
							// Check if all affected
							if ((offset + length) <= this.StartOffset) {
								// Affect start and end
								this.startOffset -= length;
								if (!this.IsOpen)
									this.endOffset -= length;
							}
							else {
								// Check if all affected
								if ((offset + length) >= this.EndOffset) {
									// Remove the node
									this.ParentNode.RemoveCore(this, null);
									return true;
								}
								else {
									// Check if node is open
									if (this.IsOpen)
										// Just changed start offset since closing token would still be present
										this.startOffset = offset;
									else {
										// Adjust end offset
										this.endOffset -= length;
										this.startOffset = offset;
										// A closed node shorter than 2 characters is removed, as
										// it can no longer hold both an opening and a closing
										// token.
										if ((this.endOffset - this.startOffset) < 2) {
											// Remove the node
											this.ParentNode.RemoveCore(this, null);
											return true;
										}
									}
								}
							}
						}
						else {
							// Check offset for cutting end later
							if (offset < this.EndOffset) {
								// Check if all affected
								if ((offset + length) <= this.EndOffset) {
									// Check if node is open
									if (!this.IsOpen) {
										// Adjust end offset
										this.endOffset -= length;
										if ((this.endOffset - this.startOffset) < 2) {
											// Remove the node
											this.ParentNode.RemoveCore(this, null);
											return true;
										}
									}
								}
								else {
									// Check if node is open
									if (!this.IsOpen) {
										// Adjust end offset
										this.endOffset -= (this.EndOffset - offset);
										if ((this.endOffset - this.startOffset) < 2) {
											// Remove the node
											this.ParentNode.RemoveCore(this, null);
											return true;
										}
									}
								}
							}
						}
						break;
					}
				}

				// Check for removing node (perhaps an open node that has length)
				if (this.StartOffset >= this.ParentNode.EndOffset) {
					// Remove the node
					this.ParentNode.RemoveCore(this, null);
					return true;
				}

				// Check for open node that was left dangling beyond the end of its parent
				if (this.EndOffset > this.ParentNode.EndOffset)
					this.endOffset = NoEndOffset;
			}

			// A removed child shifts the later children down one slot, so i is stepped back to
			// visit the child that moved into its place.
			for (int i = 0; i < this.Count; i++) {
				if (this[i].UpdateForDeletion(offset, length))
					i--;
			}

			return false;
		}

		/// <summary>
		/// Updates the node settings to reflect an insertion in the <see cref="Document"/>.
		/// </summary>
		/// <param name="offset">The offset affected.</param>
		/// <param name="length">The length, in document text, that was affected.</param>
		internal void UpdateForInsertion(int offset, int length) {
			// Ignore the root node
			if (!this.IsRoot) {
				// An insertion at or before the start shifts the whole node; an insertion inside a
				// closed node only lengthens it. Example: node 20-30, insert 4 at 25, result
				// 20-34.
				if (offset <= this.StartOffset) {
					this.startOffset += length;
					if (!this.IsOpen)
						this.endOffset += length;
				}
				else {
					if ((!this.IsOpen) && (offset < this.EndOffset))
						this.endOffset += length;
				}
			}

			// Iterate through children
			for (int i = 0; i < this.Count; i++)
				this[i].UpdateForInsertion(offset, length);
		}
		
		/// <summary>
		/// Collapses all descendent nodes.
		/// </summary>
		public void CollapseDescendants() {
			this.CollapseDescendants(null);
		}

		/// <summary>
		/// Collapses all descendent nodes.
		/// </summary>
		/// <param name="key">The key to use to filter <see cref="IOutliningNodeParseData"/> instances.</param>
		public void CollapseDescendants(string key) {
				// Suspend painting
				this.document.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.SuspendPainting));

			// Collapse all descendent nodes
			this.CollapseDescendantsCore(key);

			// Resume painting
			this.document.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.ResumePainting));
		}

		/// <summary>
		/// Gets or sets the text to display when the node is collapsed.
		/// </summary>
		public string CollapsedText {
			get { return this.collapsedText; }
			set { this.collapsedText = value; }
		}

		/// <summary>
		/// Returns true if the specified offset falls within the range defined by this instance; otherwise, false.
		/// </summary>
		/// <param name="offset">An offset.</param>
		public bool Contains(int offset) {
			return (this.StartOffset <= offset) && (this.EndOffset > offset);
		}

		/// <summary>
		/// Returns true if the specified range falls entirely within the range defined by this instance; otherwise, false.
		/// </summary>
		/// <param name="textRange">A <see cref="TextRange"/>.</param>
		public bool Contains(TextRange textRange) {
			return this.TextRange.Contains(textRange);
		}

		/// <summary>
		/// Gets the total number of child <see cref="OutliningNode"/> instances.
		/// </summary>
		public int Count {
			get { return this.childNodes.Count; }
		}

		/// <summary>
		/// Gets the associated <see cref="Document"/>.
		/// </summary>
		public Document Document {
			get { return this.document; }
		}

		/// <summary>
		/// Gets the node end offset.
		/// </summary>
		public int EndOffset {
			get  {
				// An open node takes its end from the nearest closed ancestor, and from the
				// document length at the root.
				if (this.IsOpen) {
					if (this.IsRoot)
						return this.document.Length;
					else
						return this.parentNode.EndOffset;
				}

				return this.endOffset;
			}
		}

		/// <summary>
		/// Expands all descendent nodes.
		/// </summary>
		public void ExpandDescendants() {
			// Suspend painting
			this.document.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.SuspendPainting));

			// Expand all descendent nodes
			for (int index = 0; index < this.Count; index++) {
				OutliningNode node = this[index];
				if (node != null) {
					node.ExpandDescendants();
					node.Expanded = true;
				}
			}

			// Resume painting
			this.document.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.ResumePainting));
		}

		/// <summary>
		/// Gets or sets a value indicating if the node is expanded (true) or if it's collapsed (false).
		/// </summary>
		public bool Expanded {
			get { return this.expanded; }
			set {
				// Ignore root node
				if (this.IsRoot)
					return;

				// Set display text if collapsing
				if ((!value) && (this.document.Language != null))
					this.document.Language.SetOutliningNodeCollapsedText(this);

				// Check for change
				if (this.expanded != value) {
					// Set the value
					this.expanded = value;

					// Notify document
					this.document.OnOutliningNodeExpandedChanged(new OutliningNodeEventArgs(this));
				}
			}
		}

		/// <summary>
		/// Returns the <see cref="OutliningNode"/> which contains the specified offset, and which is a direct child of the current instance.
		/// </summary>
		/// <param name="offset">The offset to look for.</param>
		public OutliningNode FindNode(int offset) {
			// Search using binary search technique
			int first = 0;
			int last = this.Count - 1;
			// The binary search relies on the children being sorted and not overlapping.
			while (first <= last) {
				// Determine the middle
				int middle = (last + first) / 2;

				// Check for match
				if (this[middle].Contains(offset))
					return this[middle];
				else {
					// Determine direction to go
					if (offset < this[middle].StartOffset)
						last = middle - 1;
					else
						first = middle + 1;
				}
			}

			return null;
		}

		/// <summary>
		/// Returns the deepest <see cref="OutliningNode"/> which contains the specified offset.
		/// </summary>
		/// <param name="offset">The offset to look for.</param>
		public OutliningNode FindNodeRecursive(int offset) {
			// Get the top-most node
			OutliningNode parentNode = this.FindNode(offset);
			// The search goes down through the children that contain the offset and returns the
			// deepest one, or null when no top-level node contains it.
			if (parentNode != null) {
				// Drill down to get the lowest child node
				OutliningNode node = parentNode.FindNodeRecursive(offset);
				if (node != null)
					return node;

				return parentNode;
			}

			return null;
		}

		/// <summary>
		/// Returns the closest common ancestor between this node and the specified node.
		/// </summary>
		/// <param name="node">An <see cref="OutliningNode"/>.</param>
		public OutliningNode GetCommonAncestor(OutliningNode node) {
			// Root doesn't have an ancestor
			if ((node.IsRoot) || (this.IsRoot))
				return null;
				
			// Check if it's the same node
			if (node == this)
				return node;
			
			// Check for direct ancestor relationships
			if (this.IsAncestorOf(node))
				return this;
			if (this.IsDescendantOf(node))
				return node;

			// Walk up the tree until a node is found that the current node is an ancestor of
			OutliningNode parent = node;
			// This gives null when the nearest shared ancestor is the root.
			while (!parent.IsRoot) {
				if (parent.ParentNode.IsAncestorOf(this))
					return parent.ParentNode;

				// Continue checking with next parent
				parent = parent.ParentNode;
			}

			// Not ancestors
			return null;
		}
		
        /// <summary>
        ///		Gets an enumerator that can iterate through the <see cref="OutliningNode"/> instance.
        /// </summary>
		/// <returns>An <see cref="IEnumerator"/>.</returns>
        public virtual IEnumerator GetEnumerator() {
			return this.childNodes.GetEnumerator();
		}

		/// <summary>
		/// Returns the document text for this node.
		/// </summary>
		/// <param name="lineTerminator">The line terminator to use.</param>
		public string GetText(LineTerminator lineTerminator) {
			return this.document.GetSubstring(this.TextRange, lineTerminator);
		}

		/// <summary>
		/// Returns true if the node has a parent node other than the root node; otherwise, false.
		/// </summary>
		public bool HasAncestors {
			get { return (this.ParentNode != null) && (!this.ParentNode.IsRoot); }
		}

		/// <summary>
		/// Returns true if the node has an ancestor (other than the root node) that is collapsed; otherwise, false.
		/// </summary>
		public bool HasCollapsedAncestors {
			get {
				OutliningNode node = this.ParentNode;
				// The root is never checked, so a collapsed flag on the root does not count.
				// Calling this on the root itself throws, because its ParentNode is null.
				while (!node.IsRoot) {
					if (!node.Expanded)
						return true;

					// Get the next parent
					node = node.ParentNode;
				}

				return false;
			}
		}

		/// <summary>
		/// Gets the position of the current instance within the parent's collection.
		/// </summary>
		public int Index {
			get { return this.index; }
		}

        /// <summary>
        /// Returns true if the current instance is an ancestor node of the specified node; otherwise, false.
        /// </summary>
        /// <param name="node">An <see cref="OutliningNode"/>.</param>
        public bool IsAncestorOf(OutliningNode node) {
			// Walk up the tree from the node
            OutliningNode current = node;
            while (!current.IsRoot) {
                current = current.ParentNode;
                if (current == this)
					return true;
            }

            return false;
        }

		/// <summary>
		/// Returns true if the current instance is a descendant of the specified <see cref="OutliningNode"/> (sibling nodes are not ancestors or descendants); otherwise, false.
		/// </summary>
		/// <param name="node">An <see cref="OutliningNode"/>.</param>
		public bool IsDescendantOf(OutliningNode node) {
			return node.IsAncestorOf(this);
		}

		/// <summary>
		/// Gets a value indicating whether the node is open or closed.
		/// </summary>
		public bool IsOpen {
			get { return (this.endOffset == NoEndOffset); }
		}

		/// <summary>
		/// Returns true if the current instance is the root node of the outlining tree; otherwise, false.
		/// </summary>
		public bool IsRoot {
			get { return (this.parentNode == null); }
		}

		/// <summary>
		/// Gets the length, in characters, of the node.
		/// </summary>
		public int Length {
			get { return this.EndOffset - this.StartOffset; }
		}

		/// <summary>
		/// Gets a 32-bit signed integer value indicating the nesting depth of this instance.
		/// </summary>
		public int NestingDepth {
			get {
				int depth = 0;
				OutliningNode node = this;
				while (!node.IsRoot) {
					node = node.ParentNode;
					depth++;
				}

				return depth;
			}
		}

		/// <summary>
		/// Gets the parent <see cref="OutliningNode"/>.
		/// </summary>
		public OutliningNode ParentNode {
			get { return this.parentNode; }
		}

		/// <summary>
		/// Gets or sets a data object associated with the parsing information that created this instance.
		/// </summary>
		/// <remarks>
		/// This property represents a connection between a parsed outlining node and the node instance itself.  The property is used
		/// by incremental parsing to distinguish a separate node from a child node that are at the same offset, and in the UI in order to
		/// draw the correct outlining indicator.  If the property is <see langword="null"/>, the default outlining indicator is drawn
		/// and a direct connection cannot be established between parsed data and the outlining node.  Do not set this property unless
		/// you plan to manually call methods on the <see cref="Document"/>.<see cref="Document.Outlining"/> object, or to implement
		/// a <see cref="IOutliningNodeParseData"/> instance that requires the additional information.
		/// </remarks>
		public IOutliningNodeParseData ParseData {
			get { return this.parseData; }
			set { this.parseData = value; }
		}

		/// <summary>
		/// Gets a value indicating the starting offset.
		/// </summary>
		public int StartOffset {
			get { return this.startOffset; }
		}

		/// <summary>
		/// Gets the document text for this node.
		/// </summary>
		public string Text {
			get { return this.document.GetSubstring(this.TextRange, LineTerminator.CarriageReturnNewline); }
		}

		/// <summary>
		/// Gets the <see cref="TextRange"/> (not including the closing token, if present) associated with the node.
		/// </summary>
		public TextRange TextRange {
			// For an open node the range runs to the end it takes from its parent.
			get { return new TextRange(startOffset, this.EndOffset); }
		}

		/// <summary>
		/// Returns the specified <see cref="OutliningNode"/>.
		/// </summary>
		/// <param name="index">The index of the child node to return.</param>
		public OutliningNode this[int index]  {
			get { return (OutliningNode)this.childNodes[index]; }
		}

		/// <summary>
		/// Toggles between expanded (true) and collapsed (false) node states.
		/// </summary>
		public void ToggleExpansion() {
			this.Expanded = !this.Expanded;
		}

		/// <summary>
		/// Returns a <see cref="String"/> representation of the current instance.
		/// </summary>
		public override string ToString() {
			return string.Format("OutliningNode[Start={0}, End={1}, IsOpen={2}, Expanded={3}]; ParseData: {4}", this.StartOffset, this.EndOffset, this.IsOpen, this.expanded, ((this.parseData != null) ? this.parseData.ToString() : "<null>"));
		}

	}
}
