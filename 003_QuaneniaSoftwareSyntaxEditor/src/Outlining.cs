using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;


namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// This class is used internally by Document.  The Document takes care of notifying the
	/// UI controls of changes in the outlining mode, or in the outlining tree.
	/// </summary>
	[SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
	[TypeConverter(typeof(QuaneniaSoftware.ComponentModel.ExpandableNullableObjectConverter))]
	public class Outlining {

		// Private fields
		private Document			document;
		private OutliningMode		mode;
		private OutliningNode		rootNode;



		/// <summary>
		/// Creates a new Outlining instance.
		/// </summary>
		internal Outlining(Document document) {
			// Initialize
			this.document = document;

			// The root node has no parent and an end offset of -1, so it counts as open and its
			// EndOffset follows the document length; every real node hangs below it.
			this.rootNode = new OutliningNode(document);
		}

		/// <summary>
		/// Generates a list of indices for the specified node.
		/// </summary>
		internal void BuildIncrementalParsingOutliningIndices(OutliningNode node, ref ArrayList indices, int currentIndex) {
			// Clear the array
			indices.Clear();

			// Add the current index
			indices.Add(currentIndex);

			// Loop through as long as the node isn't the root node
			while (!node.IsRoot) {
				// The list is built innermost first: slot 0 holds the child index being scanned
				// within the current node, and each later slot holds the index of the next
				// ancestor, ending at a top-level node.
				indices.Add(node.Index);
				node = node.ParentNode;
			}
		}

		/// <summary>
		/// Returns an <see cref="ArrayList"/> of all outlining nodes in the specified range and with the specified expanded value.
		/// </summary>
		/// <param name="offset">The range start offset.</param>
		/// <param name="length">The range length.</param>
		/// <param name="wantExpanded">A value indicating the expanded value of outlining nodes to retrieve.</param>
		/// <returns>An <see cref="ArrayList"/> of all outlining nodes in the specified range and with the specified expanded value., or <see langword="null"/> if there are no outlining nodes.</returns>
		internal ArrayList GetNodesInRange(int offset, int length, bool wantExpanded) {
			// Get the starting node
			OutliningNode node = this.rootNode.FindNodeRecursive(offset);
			// An offset outside every node falls back to the first node that starts at or after
			// it, and gives null when that node begins past the range end.
			if (node == null) {
				node = this.rootNode.FindNextNode(offset);
				if ((node == null) || (node.StartOffset > (offset + length)))
					return null;
			}

			ArrayList nodes = new ArrayList();
			// currentOffset only moves forward, so the walk cannot loop back onto a node it has
			// already visited.
			int currentOffset = offset;
			while (node != null) {
				// Quit if the offset has exceeded the range
				if (node.StartOffset > (offset + length))
					break;

				// Check for a start offset that falls within the range and that has the wanted expanded value
				if ((node.StartOffset >= offset) && (node.Expanded == wantExpanded))
					nodes.Add(node);

				// Find the next node to add
				currentOffset = Math.Max(currentOffset, ((node.Expanded) ? (node.StartOffset + 1) : node.EndOffset));
				// An expanded node is stepped into one character past its start so its children
				// get visited, while a collapsed node is skipped from its end, so nothing nested
				// inside a collapsed node is returned.
				node = node.FindNextNode(currentOffset);
			}

			// Return the nodes
			return nodes;
		}

		/// <summary>
		/// Prepares the outlining structure for incremental parsing, if necessary.
		/// </summary>
		internal void InitializeIncrementalParsing(int offset, out OutliningNode node, out ArrayList indices) {
			// Initialize
			indices = new ArrayList();

			// Find the node in which the specified token exists
			node = this.rootNode.FindNodeRecursive(offset);

			// If the node wasn't found, use the root node
			if (node == null)
				node = this.rootNode;

			// If the node has child outlining nodes
			if (node.Count > 0)
				// Build the list of node indices
				this.BuildIncrementalParsingOutliningIndices(node, ref indices, node.BinarySearch(offset));
			else
				this.BuildIncrementalParsingOutliningIndices(node, ref indices, -1);
		}

		/// <summary>
		/// Returns true if the specified range of offsets are expanded to be visible; otherwise, false.
		/// </summary>
		/// <param name="textRange">A <see cref="TextRange"/>.</param>
		internal bool IsOffsetRangeVisible(TextRange textRange) {
			// Loop while looking at parent nodes
			OutliningNode node = this.rootNode.FindNodeRecursive(textRange.FirstOffset);
			// Only the ancestors of the first and last offsets are checked; a collapsed node lying
			// wholly between them does not make the range count as hidden.
			while (node != null) {
				// Check for a collapsed node
				if (!node.Expanded)
					return false;

				// Walk up the tree
				node = node.ParentNode;
			}

			// Loop while looking at parent nodes
			node = this.rootNode.FindNodeRecursive(textRange.LastOffset);
			while (node != null) {
				// Check for a collapsed node
				if (!node.Expanded)
					return false;

				// Walk up the tree
				node = node.ParentNode;
			}

			return true;
		}

		/// <summary>
		/// Notifies the <see cref="Outlining"/> instance that the document text is about to change.
		/// </summary>
		/// <param name="e">An <see cref="DocumentModificationEventArgs"/> that contains the event data.</param>
		internal void NotifyDocumentTextChanging(DocumentModificationEventArgs e) {
			// Check for text modification
			if (e.Modification.HasFlag(DocumentModificationFlags.TextReplacement)) {
				// Clear the outlining tree
				OutliningNode.Clear(this.rootNode);
			}
			else {
				// Check for removed text
				if (e.Modification.HasFlag(DocumentModificationFlags.Delete))
					// Update the outlining nodes to reflect the deletion
					this.rootNode.UpdateForDeletion(e.Modification.StartOffset, e.Modification.DeletedText.Length);

				// Check for inserted text
				if (e.Modification.HasFlag(DocumentModificationFlags.Insert))
					// Update the outlining nodes to reflect the insertion
					this.rootNode.UpdateForInsertion(e.Modification.StartOffset, e.Modification.InsertedText.Length);
			}
		}

		/// <summary>
		/// Performs incremental parsing.
		/// </summary>
		internal int PerformIncrementalParsing(int offset, ref OutliningNode node, ref ArrayList indices) {
			// Check the current index
			int currentIndex = (int)indices[0] + 1;
			// Slot 0 of indices is the last child entered in this node, so currentIndex is the
			// next child the parser can meet. Example: with indices[0] = -1 and three children,
			// child 0 is tested first.
			if (currentIndex < node.Count) {
				//Check for the offset falling within a child outlining node
				if (node[currentIndex].Contains(offset)) {
					// Update the current index
					indices[0] = currentIndex;
					// Entering a child pushes a fresh -1, so the scan of the child's own children
					// begins at its first child.
					indices.Insert(0, -1);

					// Cascade into the new node
					node = node[currentIndex];
				}
			}
			else {
				// Check for the offset not falling within the node
				if (!node.Contains(offset)) {
					// Loop while looking at parent nodes
					while (!node.IsRoot) {
						// Leaving a node drops its slot, which brings the parent's slot back to
						// the front.
						indices.RemoveAt(0);
						node = node.ParentNode;
						// The climb stops at the first ancestor that still contains the offset;
						// the root is the last stop even when it does not contain it.
						if (node.Contains(offset))
							break;
					}

					// Check the current index
					currentIndex = (int)indices[0] + 1;
					if ((currentIndex < node.Count) && (node[currentIndex].Contains(offset))) {
						// Update the current index
						indices[0] = currentIndex;
						indices.Insert(0, -1);

						// Cascade into the new node
						node = node[currentIndex];
					}
				}
			}

			// Check the current index again
			currentIndex = (int)indices[0] + 1;
			// The return value is the next offset where the outlining state can change: the start
			// of the next child, or else the last character of the current node.
			if (currentIndex < node.Count)
				return node[currentIndex].StartOffset;
			else
				return (node.EndOffset - 1);
		}

		/// <summary>
		/// Performs incremental parsing.
		/// </summary>
		internal void PerformIncrementalParsing(int offset, ref OutliningNode node, ref ArrayList indices, ref OutliningParseFlags parseFlags) {
			// Check for the end of the node
			if (offset == (node.EndOffset - 1)) {
				// Ensure the node is open and not the single node those parse data instance isn't specifying to show
				if ((!node.IsOpen) || (node.ParentNode != null)) {
					// Check for an indicator
					if ((node.ParseData == null) || (node.ParseData.IndicatorVisible))
						parseFlags |= OutliningParseFlags.NodeEnds;

					// Check for a top-level
					if ((!node.IsRoot) && (node.ParentNode.IsRoot))
						parseFlags |= OutliningParseFlags.TopLevel;
				}
			}

			// Check the current index
			int currentIndex = (int)indices[0] + 1;
			// This overload walks the tree the same way as the one above and also sets parse flags
			// for node starts, node ends and top-level nodes.
			if (currentIndex < node.Count) {
				//Check for the offset falling within a child outlining node
				if (node[currentIndex].Contains(offset)) {
					// Update the current index
					indices[0] = currentIndex;
					// The TopLevel flag is set again on every step into or out of a node, so it
					// always matches the node the parser is in.
					indices.Insert(0, -1);

					// Cascade into the new node
					node = node[currentIndex];

					// Check for a top-level
					if (node.ParentNode.IsRoot)
						parseFlags |= OutliningParseFlags.TopLevel;
					else
						parseFlags &= ~OutliningParseFlags.TopLevel;

					// Check for an indicator
					if ((node.ParseData == null) || (node.ParseData.IndicatorVisible)) {
						// Check for expanded nodes
						if (node.Expanded)
							parseFlags |= OutliningParseFlags.ExpandedNodeStarts;	
						else
							parseFlags |= OutliningParseFlags.CollapsedNodeStarts;	
					}
				}
			}
			else {
				// Check for the offset not falling within the node
				if (!node.Contains(offset)) {
					// Loop while looking at parent nodes
					while (!node.IsRoot) {
						// Each step up can pass the end of a node, so the NodeEnds test that
						// follows is run against the ancestor where the climb stops.
						indices.RemoveAt(0);
						node = node.ParentNode;

						// Check for a top-level
						if (node.IsRoot)
							parseFlags |= OutliningParseFlags.TopLevel;
						else
							parseFlags &= ~OutliningParseFlags.TopLevel;

						if (node.Contains(offset))
							break;
					}

					// Check for the end of the new node
					if (offset == (node.EndOffset - 1)) {
						// Ensure the node is open and not the single node those parse data instance isn't specifying to show
						if ((!node.IsOpen) || (node.ParentNode != null)) {
							// Check for an indicator
							if ((node.ParseData == null) || (node.ParseData.IndicatorVisible))
								parseFlags |= OutliningParseFlags.NodeEnds;

							// Check for a top-level
							if ((!node.IsRoot) && (node.ParentNode.IsRoot))
								parseFlags |= OutliningParseFlags.TopLevel;
						}
					}

					// Check the current index
					currentIndex = (int)indices[0] + 1;
					if ((currentIndex < node.Count) && (node[currentIndex].Contains(offset))) {
						// Update the current index
						indices[0] = currentIndex;
						indices.Insert(0, -1);

						// Cascade into the new node
						node = node[currentIndex];

						// Check for a top-level
						if (node.ParentNode.IsRoot)
							parseFlags |= OutliningParseFlags.TopLevel;
						else
							parseFlags &= ~OutliningParseFlags.TopLevel;

						// Check for an indicator
						if ((node.ParseData == null) || (node.ParseData.IndicatorVisible)) {
							// Check for expanded nodes
							if (node.Expanded)
								parseFlags |= OutliningParseFlags.ExpandedNodeStarts;	
							else
								parseFlags |= OutliningParseFlags.CollapsedNodeStarts;	
						}
					}
				}
			}
		}

		/// <summary>
		/// Adds a node to the outlining tree.  This method may only be called when in manual outlining mode (see <see cref="Mode"/>).
		/// </summary>
		/// <param name="parseData">An <see cref="IOutliningNodeParseData"/>.</param>
		/// <param name="startOffset">The node start offset.</param>
		/// <param name="endOffset">The node end offset.</param>
		public OutliningNode Add(IOutliningNodeParseData parseData, int startOffset, int endOffset) {
			// Validate
			if (this.mode != OutliningMode.Manual)
				throw new ApplicationException("This method may only be called while in manual outlining mode.");

			// Validate offsets
			if (startOffset >= endOffset)
				return null;

			// Add the node
			return OutliningNode.Add(this.rootNode, parseData, startOffset, endOffset);
		}

		/// <summary>
		/// Adds a node to the outlining tree.  This method may only be called when in automatic outlining mode (see <see cref="Mode"/>).
		/// </summary>
		/// <param name="parseData">An <see cref="IOutliningNodeParseData"/>.</param>
		/// <param name="startOffset">The node start offset.</param>
		public OutliningNode Add(IOutliningNodeParseData parseData, int startOffset) {
			// Validate
			if (this.mode != OutliningMode.Automatic)
				throw new ApplicationException("This method may only be called while in automatic outlining mode.");

			// Add the node
			return OutliningNode.Add(this.rootNode, parseData, startOffset);
		}

		/// <summary>
		/// Clears the outlining tree.
		/// </summary>
		public void Clear() {
			// Quit if no nodes
			if (this.rootNode.Count == 0)
				return;

			// Clear the outlining tree
			OutliningNode.Clear(this.rootNode);

			// Removing nodes changes which lines are hidden, so display lines are rebuilt before
			// the layout and paint are refreshed.
			this.document.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.InvalidateDisplayLines));
			this.document.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.InvalidateArrange | UserInterfaceCommands.InvalidatePaint));
		}

		/// <summary>
		/// Closes an outlining node.
		/// </summary>
		/// <param name="node">The <see cref="OutliningNode"/> to close.</param>
		/// <param name="endOffset">The new node end offset.</param>
		/// <exception cref="ApplicationException">The current <see cref="Mode"/> is not <b>OutliningMode.Automatic</b>, or the specified <paramref name="endOffset"/> is not after the node start offset.</exception>
		public void Close(OutliningNode node, int endOffset) {
			// Validate
			if (this.mode != OutliningMode.Automatic)
				throw new ApplicationException("This method may only be called while in automatic outlining mode.");
			
			// Close the node
			OutliningNode.Close(node, endOffset);
		}

		/// <summary>
		/// Ensures the specified <see cref="TextRange"/> is visible by expanding all ancestor <see cref="OutliningNode"/> instances of the offset.
		/// </summary>
		/// <param name="textRange">A <see cref="TextRange"/>.</param>
		public void EnsureVisible(TextRange textRange) {
			// Suspend painting
			this.document.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.SuspendPainting));

			// Loop while looking at parent nodes
			OutliningNode node = this.rootNode.FindNodeRecursive(textRange.FirstOffset);
			// Both ends of the range are checked because they can lie in different nodes; every
			// collapsed ancestor of each end is expanded.
			while (node != null) {
				if (!node.Expanded)
					node.Expanded = true;

				node = node.ParentNode;
			}

			// Loop while looking at parent nodes
			if (!textRange.IsZeroLength) {
				// A zero-length range has equal first and last offsets, so the second walk would
				// only repeat the first.
				node = this.rootNode.FindNodeRecursive(textRange.LastOffset);
				while (node != null) {
					if (!node.Expanded)
						node.Expanded = true;

					node = node.ParentNode;
				}
			}

			// Resume painting
			this.document.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.ResumePainting));
		}

		/// <summary>
		/// Gets or sets the outlining mode that should be enabled.
		/// </summary>
		[Category("Behavior")]
		[Description("The outlining mode that should be enabled.")]
		[DefaultValue(OutliningMode.None)]
		public OutliningMode Mode {
			get { return this.mode; }
			set {
				// The event is raised only when the mode really changes.
				if (this.mode != value) {
					this.mode = value;
					this.document.RaiseOutliningModeChangedEvent(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Opens a closed outlining node.
		/// </summary>
		/// <param name="node">The <see cref="OutliningNode"/> to open.</param>
		/// <exception cref="ApplicationException">The current <see cref="Mode"/> is not <b>OutliningMode.Automatic</b>.</exception>
		public void Open(OutliningNode node) {
			// Validate
			if (this.mode != OutliningMode.Automatic)
				throw new ApplicationException("This method may only be called while in automatic outlining mode.");		

			// Open the node
			OutliningNode.Open(node);
		}

		/// <summary>
		/// Removes the specified <see cref="OutliningNode"/>.
		/// </summary>
		/// <param name="node">The <see cref="OutliningNode"/> to remove.</param>
		/// <param name="keepDescendants"><b>true</b> to move all child nodes to the parent node of the removed node; otherwise, <b>false</b>.</param>
		/// <returns>The parent <see cref="OutliningNode"/> or <see langword="null"/>.</returns>
		public OutliningNode Remove(OutliningNode node, bool keepDescendants) {
			// Removing the root does nothing and returns null.
			return OutliningNode.Remove(node, keepDescendants);
		}
	
		/// <summary>
		/// Gets the root <see cref="OutliningNode"/> of the outlining tree used by the <see cref="Document"/>.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public OutliningNode RootNode {
			get { return this.rootNode; }
		}

	}
}
