using System;
using System.Collections;


namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a parser that populates an <see cref="Outlining"/> instance based on AST metadata.
	/// </summary>
	/// <remarks>
	/// <para>Use this type to incrementally collect outlining parser data, then pass the <see cref="CollapsibleNodeOutliningParser"/> instance to another method that performs the actual outlining in the document.</para>
	/// <para class="note">Use <see cref="Document.ParseWithAbstractSyntaxTree"/> instead of requesting the AST directly for better overall performance.</para>
	/// </remarks>
	/// <example>This example shows the creation of a <c>MyParser</c> class.  See also the Document.ParseWithAbstractSyntaxTree method for more details.
	/// <code language="cs">
	/// class MyParser : IParser {
	/// 
	///   public void Parse(IParseRequest request) {
	/// 
	///     // Perform your custom processing on the parse request and return
	///     // without creating any AST if the request has been cancelled
	///     if (request.IsCancelled) return;
	/// 
	///     IAstNode rootNode = null;
	/// 
	///     // Generate the AST for the request range in the request language
	///     //
	///     // Usually implemented by calling a method on another
	///     // private part of your implementation that returns
	///     // an AST.
	///     // Remember to pass through the request.IsCancelled
	///     // property to your implementation to cancel long running
	///     // calls if the user cancels.
	///     rootNode = myGenerateAstMethod(request.Text, request.RequestRange, request.IsCancelled);
	///
	///     if (rootNode != null) {
	///
	///       CollapsibleNodeOutliningParser parserData = new CollapsibleNodeOutliningParser();
	///       parserData.AddFromAstNode(rootNode);
	/// 
	///       // Apply the outlining
	///       request.Document.Outlining.UpdateFromParserData(parserData);
	/// 
	///       // Produce a new AST through the parse request
	///       request.AstReady(rootNode);
	///     }
	///   }
	/// }
	/// </code>
	/// </example>
	public class CollapsibleNodeOutliningParser {

		// Private member variables
		private ArrayList nodeDataList = new ArrayList();	// The list of outlining parse data

		/// <summary>
		/// Recursively iterate the AST nodes.
		/// </summary>
		private void AddFromAstNodeRecursive(ICompilationUnit compilationUnit, IAstNode node) {

			// Check whether the node is outlining data
			if (node is ICollapsibleNode) {
				// Only collapsible nodes add data; a Start at StartOffset and an End at EndOffset
				// - 1, the last character inside the node.
				ICollapsibleNode collapsibleNode = node as ICollapsibleNode;
				if ((collapsibleNode != null) && (collapsibleNode.IsCollapsible)) {

					// Add nodes for the start & end offsets
					this.nodeDataList.Add(new CollapsibleNodeOutliningParserData(collapsibleNode.StartOffset, OutliningNodeAction.Start, collapsibleNode));
					// An EndOffset of -1 marks an unterminated node, so only a Start is recorded.
					if (collapsibleNode.EndOffset != -1)
						this.nodeDataList.Add(new CollapsibleNodeOutliningParserData(collapsibleNode.EndOffset - 1, OutliningNodeAction.End, collapsibleNode));

				}
			}

			// Iterate the child nodes
			if ((compilationUnit == null) || (compilationUnit.HasLanguageTransitions) || (compilationUnit.ShouldVisitChildNodesForOutlining(node))) {
				// Descends if there is no compilation unit yet, there are language transitions, or
				// the unit asks for it; a nested compilation unit becomes the current one and may
				// add its own data.
				if (node is ICompilationUnit) {
					compilationUnit = (ICompilationUnit)node;
					compilationUnit.UpdateOutliningParser(this);
				}

				if (node.ChildNodeCount > 0) {
					foreach (IAstNode child in node.ChildNodes)
						this.AddFromAstNodeRecursive(compilationUnit, child);
				}
			}

		}

		/// <summary>
		/// Adds the specified node to the parser.
		/// </summary>
		/// <param name="parserData">A <see cref="CollapsibleNodeOutliningParserData"/> instance.</param>
		public void Add(CollapsibleNodeOutliningParserData parserData) {
			this.nodeDataList.Add(parserData);
		}

		/// <summary>
		/// Adds nodes from an <see cref="IAstNode"/> instance.
		/// </summary>
		/// <param name="node">An <see cref="IAstNode"/> instance.</param>
		/// <remarks>In order to properly outline the AST nodes, the AST must not contain multiple verions of the same node (the same start/line/end offset).</remarks>
		public void AddFromAstNode(IAstNode node) {
			// A null node adds nothing.
			if (node == null) return;
			this.AddFromAstNodeRecursive(null, node);
		}

		/// <summary>
		/// Updates the document with the <see cref="IOutliningNodeParseData"/> instances contained in this parser's internal list and removes them afterwards.
		/// </summary>
		/// <param name="document">A <see cref="Document"/> to update.</param>
		/// <param name="parseTextRange">A <see cref="TextRange"/> that represents the portion of the source code that was parsed.</param>
		/// <param name="node">An <see cref="IAstNode"/> instance.</param>
		/// <returns>A <see cref="TextRange"/> that represents the line range that was updated.</returns>
		public TextRange UpdateOutlining(Document document, TextRange parseTextRange, IAstNode node) {
			this.AddFromAstNode(node);
			return this.UpdateOutlining(document, parseTextRange);
		}

		/// <summary>
		/// Updates the document with the <see cref="IOutliningNodeParseData"/> instances contained in this parser's internal list and removes them afterwards.
		/// </summary>
		/// <param name="document">A <see cref="Document"/> to update.</param>
		/// <param name="parseTextRange">A <see cref="TextRange"/> that represents the portion of the source code that was parsed.</param>
		/// <returns>A <see cref="TextRange"/> that represents the text range beyond the last text range that was parsed.</returns>
		public TextRange UpdateOutlining(Document document, TextRange parseTextRange) {

			// Check for nothing to update
			if (this.nodeDataList.Count == 0) {
				// With no data all outlining is cleared and a deleted range is returned.
				document.Outlining.Clear();
				return TextRange.Deleted;
			}

			// Sort the by their position
			this.nodeDataList.Sort();

			// Remove any duplicate actions at the same offset
			for (int k = this.nodeDataList.Count - 1; k >= 1; k--) {
				// After sorting, only the first item at each offset is kept; the sort puts the
				// higher action value first at equal offsets.
				if (((CollapsibleNodeOutliningParserData)this.nodeDataList[k]).Offset == ((CollapsibleNodeOutliningParserData)this.nodeDataList[k - 1]).Offset) {
					// Remove duplicate
					this.nodeDataList.RemoveAt(k);
				}
			}

			// We might not be working with cached indices, but this saves time by setting the start
			// index of the parser to the first index greater than or equal to the first parse data item
			OutliningNode outlineNode;										// The current outlining node
			bool lastOutlineWasLanguageTransition = false;					// A value indicating whether the last outline node added was a language transtion offset
			CollapsibleNodeOutliningParserData nodeData = null;				// The current outlining node parse data
			int i = 0;
			int j = this.nodeDataList.Count;
			Outlining outlining = document.Outlining;
			ArrayList indexStack;											// The outlining node indexes for all open nodes
			OutliningNodeAction action = OutliningNodeAction.NoChange;		// The current action
			// The update window is widened by 10 on each side of the parsed range, clamped at 0 on
			// the left.
			int firstUpdateLine = Math.Max(0, parseTextRange.StartOffset - 10);	// The first line that might have changed
			int lastUpdateLine = parseTextRange.EndOffset + 10;				// The last line that might have changed; but is really the last line that was updated
			int outlineUpdateMinimumNestLevel = int.MaxValue;				// The minimum nest level of a nest that already exists in the editor, but might need to be updated
			OutliningNode outlineUpdateParentNode = null;					// The node that contains the update range
			int outlineUpdateEndLine = lastUpdateLine;						// The end line for which the update range is valid; after that the node data might be unchanged
			int firstUpdateLineResult = firstUpdateLine;					// The first line that was actually updated
			int lastUpdateLineResult = lastUpdateLine;						// The last line that was actually updated

			// Skip items that aren't in range
			while (i < j) {
				// Advances past data before the window; nodeData ends as the first item at or
				// after it, or the last item when none is.
				nodeData = (CollapsibleNodeOutliningParserData)this.nodeDataList[i++];
				if (nodeData.Offset >= firstUpdateLine) break;
			}

			// Setup incremental parsing
			outlining.InitializeIncrementalParsing(firstUpdateLine, out outlineNode, out indexStack);

			// Iterate uncached lines in range
			int position = firstUpdateLine;
			// Stops at outlineUpdateEndLine, which may grow while nodes are added or removed, or
			// at the document end.
			for (; (position < outlineUpdateEndLine) && (position < document.Length); position++) {

				// Update the action
				if ((nodeData != null) && (position == nodeData.Offset)) {
					action = nodeData.Action;
					lastOutlineWasLanguageTransition = (nodeData.Node is LanguageTransitionAstNode);
				}
				else {
					action = OutliningNodeAction.NoChange;
				}

				// Fix cached data (moved and removed blocks) and scan inward to find current nesting position
				int nextNodePosition = outlining.PerformIncrementalParsing(position, ref outlineNode, ref indexStack);

				switch (action) {

          case OutliningNodeAction.Start:
            bool shouldAdd = true;

            // An existing node at this position with a different key is removed and the update
            // range extended to its old end; a same-key node is kept.
            if ((!outlineNode.IsRoot) && (outlineNode.StartOffset == position)) {
              if ((outlineNode.ParseData == null) || (outlineNode.ParseData.Key != nodeData.Node.Key)) {
                lastUpdateLine = Math.Max(lastUpdateLine, outlineNode.EndOffset - 1);
                outlineUpdateEndLine = Math.Max(outlineUpdateEndLine, lastUpdateLine);
                outlineNode = outlining.Remove(outlineNode, true);
                if ((outlineUpdateEndLine > lastUpdateLine) && (outlineNode.NestingDepth < outlineUpdateMinimumNestLevel)) {
                  outlineUpdateParentNode = null;
                  outlineUpdateEndLine = lastUpdateLine;
                  outlineUpdateMinimumNestLevel = int.MaxValue;
                }
              }
              else {
                // The same node, simply don't update the line until the end node is found
                shouldAdd = false;
              }
            }
            else if (outlineNode.EndOffset - 1 == position) {
              // Parents ending exactly here are reopened and become the update region, since the
              // new start may change their extent.
              for (OutliningNode outlineParentNode = outlineNode; (!outlineParentNode.IsRoot) && (outlineParentNode.EndOffset - 1 == position); outlineParentNode = outlineParentNode.ParentNode) {
                if (!outlineParentNode.IsOpen)
                  outlining.Open(outlineParentNode);
                outlineUpdateParentNode = outlineParentNode;
                outlineUpdateEndLine = Math.Max(outlineUpdateEndLine, outlineParentNode.EndOffset - 1);
                outlineUpdateMinimumNestLevel = Math.Min(outlineUpdateMinimumNestLevel, outlineParentNode.NestingDepth);
              }
            }

            if (shouldAdd) {
              // The added node becomes the current one, and its end extends how far scanning must
              // continue.
              outlineNode = outlining.Add((IOutliningNodeParseData)nodeData.Node, position);
              outlining.BuildIncrementalParsingOutliningIndices(outlineNode, ref indexStack, -1);
              outlineUpdateParentNode = outlineNode;
              outlineUpdateEndLine = Math.Max(outlineUpdateEndLine, outlineNode.EndOffset - 1);
              outlineUpdateMinimumNestLevel = Math.Min(outlineUpdateMinimumNestLevel, outlineNode.NestingDepth);
            }
            break;

					case OutliningNodeAction.End: {
						// A node that started at this position but is now ended is stale and is
						// removed, with the index stack popped.
						if ((!outlineNode.IsRoot) && (outlineNode.StartOffset == position)) {
							lastUpdateLine = Math.Max(lastUpdateLine, outlineNode.EndOffset - 1);
							outlineUpdateEndLine = Math.Max(outlineUpdateEndLine, lastUpdateLine);
							outlineNode = outlining.Remove(outlineNode, true);
							indexStack.RemoveAt(0);
							indexStack[0] = (int)indexStack[0] - 1;
							if ((outlineUpdateEndLine > lastUpdateLine) && (outlineNode.NestingDepth < outlineUpdateMinimumNestLevel)) {
								outlineUpdateParentNode = null;
								outlineUpdateEndLine = lastUpdateLine;
								outlineUpdateMinimumNestLevel = int.MaxValue;
							}
						}

						// Find matching open node
						OutliningNode matchingOpenNode = outlineNode;
						// Searches upward for the open node with the same key; after a language
						// transition it moves further up to the nearest transition node.
						while (!matchingOpenNode.IsRoot) {
							if ((matchingOpenNode.ParseData != null) && (matchingOpenNode.ParseData.Key == nodeData.Node.Key)) {

								// Check for non-matching language transition
								if (lastOutlineWasLanguageTransition) {
									while (!matchingOpenNode.IsRoot) {
										if ((matchingOpenNode.ParseData != null) && (matchingOpenNode.ParseData.IsLanguageTransition)) break;
										matchingOpenNode = matchingOpenNode.ParentNode;
									}
								}

								break;
							}
							matchingOpenNode = matchingOpenNode.ParentNode;
						}

						// End the node
						if ((matchingOpenNode != null) && (!matchingOpenNode.IsRoot) ) {

							// If matching open node different from outlineUpaterParentNode (already done for that node) 
							// then update the associated line being ended in the code editor through extending lastUpdateLine.
							if (!object.ReferenceEquals(matchingOpenNode, outlineUpdateParentNode)) {
								// Extends the repaint range to the old end of the matched node
								// unless it is already the update parent.
								lastUpdateLine = Math.Max(lastUpdateLine, matchingOpenNode.EndOffset - 1);
							}
							outlineUpdateEndLine = Math.Max(outlineUpdateEndLine, lastUpdateLine);

							// Close the matching outline node
							outlining.Close(matchingOpenNode, position + 1);

							// Walk upwards closing nodes at the same position as this close point
							outlineNode = matchingOpenNode.ParentNode;
							// Parents whose end is at this same position are reopened so they can
							// be closed again by later data.
							for (; (!outlineNode.IsRoot) && (outlineNode.EndOffset - 1 == position); outlineNode = outlineNode.ParentNode) {
								if (!outlineNode.IsOpen)
									outlining.Open(outlineNode);
								outlineUpdateParentNode = outlineNode;
								outlineUpdateEndLine = Math.Max(outlineUpdateEndLine, outlineNode.EndOffset - 1);
								outlineUpdateMinimumNestLevel = Math.Min(outlineUpdateMinimumNestLevel, outlineNode.NestingDepth);
							}

							outlineNode = matchingOpenNode.ParentNode;

							// Once scanning has gone past the update end at a shallower nest than
							// any updated node, the extended window is reset.
							if ((outlineUpdateEndLine > lastUpdateLine) && (outlineNode.NestingDepth < outlineUpdateMinimumNestLevel)) {
								outlineUpdateParentNode = null;
								outlineUpdateEndLine = lastUpdateLine;
								outlineUpdateMinimumNestLevel = int.MaxValue;
							}

							// Update indexes
							outlining.BuildIncrementalParsingOutliningIndices(outlineNode, ref indexStack, matchingOpenNode.Index);
						}

						break;
					}

					case OutliningNodeAction.NoChange:
						// A node starting here with no start data any more is stale and is
						// removed.
						if ((!outlineNode.IsRoot) && (outlineNode.StartOffset == position)) {
							lastUpdateLine = Math.Max(lastUpdateLine, outlineNode.EndOffset - 1);
							outlineUpdateEndLine = Math.Max(outlineUpdateEndLine, lastUpdateLine);
							outlineNode = outlining.Remove(outlineNode, true);
							indexStack.RemoveAt(0);
							indexStack[0] = (int)indexStack[0] - 1;
							if ((outlineUpdateEndLine > lastUpdateLine) && (outlineNode.NestingDepth < outlineUpdateMinimumNestLevel)) {
								outlineUpdateParentNode = null;
								outlineUpdateEndLine = lastUpdateLine;
								outlineUpdateMinimumNestLevel = int.MaxValue;
							}
						}
						else if (outlineNode.EndOffset - 1 == position) {
							for (OutliningNode outlineParentNode = outlineNode; (!outlineParentNode.IsRoot) && (outlineParentNode.EndOffset - 1 == position); outlineParentNode = outlineParentNode.ParentNode) {
								if (!outlineParentNode.IsOpen)
									outlining.Open(outlineParentNode);
								outlineUpdateParentNode = outlineParentNode;
								outlineUpdateEndLine = Math.Max(outlineUpdateEndLine, outlineParentNode.EndOffset - 1);
								outlineUpdateMinimumNestLevel = Math.Min(outlineUpdateMinimumNestLevel, outlineParentNode.NestingDepth);
							}
						}
						break;

				}

				// Update node data
				if ((nodeData != null) && (position == nodeData.Offset)) {
					if (i < j)
						nodeData = (CollapsibleNodeOutliningParserData)this.nodeDataList[i++];
					else
						nodeData = null;
				}

				// Skip ahead to just before the next position of interest
				position = Math.Max(position, Math.Min(nodeData != null ? nodeData.Offset : int.MaxValue, nextNodePosition) - 1);

			}

			this.nodeDataList.Clear();

			// Return the updated range
			return new TextRange(firstUpdateLineResult, Math.Max(position, lastUpdateLineResult));

		}

	}

}
