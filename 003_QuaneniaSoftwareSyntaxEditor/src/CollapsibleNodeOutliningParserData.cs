using System;


namespace QuaneniaSoftware.SyntaxEditor {
	// ***** NOTES ***** //
	// *
	// * This is an internal helper class of CollapsibleNodeOutliningParser that provides
	// * storage for parse data that implements ICollapsibleNode.
	// *

	/// <summary>
	/// Represents storage for parse data that implements <see cref="ICollapsibleNode"/>.
	/// </summary>
	public class CollapsibleNodeOutliningParserData : IComparable {

		// Internal member variables
		internal OutliningNodeAction Action;		// The action
		internal ICollapsibleNode Node;				// The parse data
		internal int Offset;						// The offset

		/// <summary>
		/// Initializes a <see cref="CollapsibleNodeOutliningParserData"/> instance.
		/// </summary>
		public CollapsibleNodeOutliningParserData(int offset, OutliningNodeAction action, ICollapsibleNode node) {
			this.Offset = offset;
			this.Action = action;
			this.Node = node;
		}

		/// <summary>
		/// Compares this instance to another object for purposes of sorting in an <see cref="ArrayList"/>.
		/// </summary>
		/// <param name="obj">An <see cref="Object"/> to compare for sort position.</param>
		/// <returns>-1 if the instance should be sorted before obj, 1 if it should be sorted after obj, 0 if it has the same sort position as obj.</returns>
		public int CompareTo(object obj) {
			CollapsibleNodeOutliningParserData comparee = (CollapsibleNodeOutliningParserData)obj;
			// Sorted by offset, then by action with higher values first, then by the node's start
			// offset.
			if (this.Offset != comparee.Offset) return this.Offset.CompareTo((object)(comparee.Offset));
			else if (this.Action != comparee.Action) return comparee.Action.CompareTo(this.Action);
			else return this.Node.StartOffset.CompareTo(comparee.Node.StartOffset);
		}

	}

}
