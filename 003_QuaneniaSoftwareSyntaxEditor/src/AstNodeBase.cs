using System;
using System.Text;
using QuaneniaSoftware.ComponentModel;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Represents the base class that all <see cref="IAstNode"/> implementations should derive from.
	/// </summary>
	public abstract class AstNodeBase : IAstNode {

		/// <summary>
		/// Created lazily by ChildNodes. Read-only members test this field or ChildNodeCount so
		/// they never allocate a list.
		/// </summary>
		private AstNodeList childNodes;
		private IAstNode parentNode;

		/// <summary>
		/// Represents the ID that is assigned when the context ID is not defined.
		/// </summary>
		public const int UnknownContextID = 0;

		/// <summary>
		/// Represents the ID that is assigned to language transition AST nodes.
		/// </summary>
		public const int LanguageTransitionContextID = 1;

		/// <summary>
		/// Represents the base context ID to use for user assigned contexts - any context IDs defined
		/// by applications should begin at <c>ContextIDBase</c>.
		/// </summary>
		protected const int ContextIDBase = 5;

		#region ContextID

		/// <summary>
		/// Gets or sets the context ID of the node.
		/// </summary>
		/// <value>The context ID of the node.</value>
		public abstract int ContextID { get; set; }

		#endregion

		#region Constructor

		/// <summary>
		/// Initializes a new instance of the <see cref="AstNodeBase"/> class.
		/// </summary>
		public AstNodeBase() {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="AstNodeBase"/> class.
		/// </summary>
		/// <param name="textRange">The <see cref="TextRange"/> that represents the region covered by this AST node.</param>
		public AstNodeBase(TextRange textRange) 
			: this() {
			// Assigned through the TextRange setter, so a deleted range gets the same "no end
			// offset" marker as elsewhere.
			this.TextRange = textRange;
		}

		#endregion

		#region ToStringTreeCore

		/// <summary>
		/// Returns the tree as a string, prefixed by the <paramref name="indentLevel"/>
		/// </summary>
		/// <param name="result">The string builder instance to which the contents will be added.</param>
		/// <param name="indentLevel">The indent level of the node.</param>
		private void ToStringTreeCore(StringBuilder result, int indentLevel) {
			// The root at level 0 gets no tab, and each deeper level adds one tab.
			if (indentLevel > 0) result.Append(new string('\t', indentLevel));
			result.Append(this.ToString());
			result.Append(Environment.NewLine);

			if (childNodes != null) {
				foreach(IAstNode node in childNodes) {
					// Only AstNodeBase children are written. Any other IAstNode implementation in
					// the list is skipped, along with its subtree.
					if (node is AstNodeBase)
						((AstNodeBase)node).ToStringTreeCore(result, indentLevel + 1);
				}
			}
		}

		#endregion

		#region ChildNodeCount

		/// <summary>
		/// Gets the number of child AST nodes.
		/// </summary>
		/// <value>The number of child AST nodes.</value>
		public int ChildNodeCount {
			get {
				// Returns zero without forcing the child list into existence.
				if (childNodes == null) return 0;
				return childNodes.Count;
			}
		}
		#endregion

		#region ChildNodes

		/// <summary>
		/// Gets a collection of child AST nodes.
		/// </summary>
		/// <value>A collection of child AST nodes.</value>
		public AstNodeList ChildNodes {
			get {
				// The list is created with this node as owner, so nodes inserted through it get
				// ParentNode set to this node.
				if (childNodes == null) childNodes = new AstNodeList(this);
				return childNodes;
			}
		}
		#endregion
		
		#region Contains
		
		/// <summary>
		/// Returns a value indicating whether the node contains the <paramref name="offset"/>.
		/// </summary>
		/// <param name="offset">The offset.</param>
		/// <returns>
		/// <c>true</c> if the node contains the <paramref name="offset"/>; otherwise <c>false</c>.
		/// </returns>
		public bool Contains(int offset) {
			// The start is inclusive and the end exclusive, so [10-15] contains offsets 10 to 14.
			// A node with no end offset contains every offset from its start onward.
			return ((this.HasStartOffset) && (offset >= this.startOffset) && ((!this.HasEndOffset) || (offset < this.endOffset)));
		}
		#endregion

		#region DisplayText

		/// <summary>
		/// Gets a value indicating the display text which should be display in navigations.
		/// </summary>
		/// <value>The display text which should be display in navigations.</value>
		public virtual string DisplayText {
			get {
				return this.GetType().Name;
			}
		}
		#endregion

		#region EndOffset

		/// <summary>
		/// Starts below the -1 start value, so a new node reports HasEndOffset as false.
		/// </summary>
		private int endOffset = -2;

		/// <summary>
		/// Gets or sets the 0-based ending offset for this AST node.
		/// </summary>
		/// <value>The 0-based ending offset for this AST node.</value>
		public int EndOffset {
			get {
				return this.endOffset;	
			}
			set {
				this.endOffset = value;
			}
		}
		#endregion

		#region FindAncestor

		/// <summary>
		/// Returns the ancestor AST node of the specified type.
		/// </summary>
		/// <param name="type">The type of ancestor AST node to find.</param>
		/// <returns>The ancestor AST node with the matching type, if present; otherwise a null reference.</returns>
		public IAstNode FindAncestor(Type type) {
			// Walks up the parent chain. The node itself is never tested against the type.
			if (parentNode == null) return null;
			if (type.IsInstanceOfType(parentNode)) return parentNode;
			return parentNode.FindAncestor(type);
		}
		#endregion
		
		#region FindDescendant

		/// <summary>
		/// Returns the descendant AST node of the specified type.
		/// </summary>
		/// <param name="type">The type of descendant AST node to find.</param>
		/// <param name="offset">The 0-based offset to use to find the descendant node.</param>
		/// <returns>The descendant AST node with the matching type, if present; otherwise a null reference.</returns>
		public IAstNode FindDescendant(Type type, int offset) {
			// At each level only the first child containing the offset is followed, and a deeper
			// match wins over a shallower one.
			if (childNodes == null) return null;

			// First try to locate specific node
			IAstNode specificNode = this.FindNode(offset);
			if (specificNode != null) {
				// Check descendants
				IAstNode descendantResult = specificNode.FindDescendant(type, offset);
				// The node at this level is returned only when nothing below it matched.
				if (descendantResult != null) return descendantResult;

				// Check specific node
				if (type.IsInstanceOfType(specificNode)) return specificNode;
			}
			
			// No descendant nodes found
			return null;
		}
		#endregion

		#region GetChildNode

		/// <summary>
		/// Returns the first child node matching the specified <c>contextID</c>.
		/// </summary>
		/// <param name="contextID">The context ID being requested.</param>
		/// <returns>The first matching node, if one is found; otherwise <c>null</c>.</returns>
		protected IAstNode GetChildNode(int contextID) {
			// Returns the first child in list order whose context ID matches, or null when there
			// are no children.
			if (childNodes != null) {
				int index = childNodes.IndexOf(contextID);
				if (index != -1) return childNodes[index];
			}
			return null;
		}

		#endregion

		#region FindNode

		/// <summary>
		/// Returns the direct child node containing the specified <paramref name="offset"/>.
		/// </summary>
		/// <param name="offset">The offset.</param>
		/// <returns>The direct child node containing the specified <paramref name="offset"/>;
		/// otherwise a null reference.</returns>
		public IAstNode FindNode(int offset) {
			if (childNodes == null) return null;

			// Children are scanned in list order, so when ranges overlap the first one added or
			// sorted wins.
			foreach(IAstNode node in childNodes) {
				if (node.Contains(offset))
					return node;
			}

			return null;
		}
		#endregion

		#region FindNodeRecursive

		/// <summary>
		/// Returns the descendant child node containing the specified <paramref name="offset"/>.
		/// </summary>
		/// <param name="offset">The offset.</param>
		/// <returns>The descendant child node containing the specified <paramref name="offset"/>;
		/// otherwise a null reference.</returns>
		public IAstNode FindNodeRecursive(int offset) {
			if (childNodes == null) return null;

			// Returns the deepest node containing the offset. If no grandchild contains it, the
			// direct child is returned.
			IAstNode node = this.FindNode(offset);
			if (node != null) {
				IAstNode result = node.FindNodeRecursive(offset);
				if (result != null)
					return result;

				return node;
			}
			
			return null;
		}
		#endregion
		
		#region HasEndOffset

		/// <summary>
		/// Gets a value indicating whether an ending offset has been assigned to the AST node.
		/// </summary>
		/// <value>
		/// <c>true</c> if an ending offset has been assigned to the AST node; otherwise, <c>false</c>.
		/// </value>
		public bool HasEndOffset {
			get {
				// The end counts as set only when it is at least the start. StartOffset keeps an
				// unset end at start - 1 so that this stays false.
				return (this.endOffset >= this.startOffset);
			}
		}
		#endregion

		#region HasStartOffset

		/// <summary>
		/// Gets a value indicating whether a starting offset has been assigned to the AST node.
		/// </summary>
		/// <value>
		/// <c>true</c> if a starting offset has been assigned to the AST node; otherwise, <c>false</c>.
		/// </value>
		public bool HasStartOffset {
			get {
				// True when the start is not -1, or when the end is not below the start.
				return ((this.startOffset != -1) || !(this.endOffset < startOffset));
			}
		}
		#endregion
		
		#region ImageIndex

		/// <summary>
		/// Gets a 0-based index representing the image to display in navigations.
		/// </summary>
		/// <value>A 0-based index representing the image to display in navigations.</value>
		public virtual int ImageIndex {
			get {
				return -1;
			}
		}
		#endregion

		#region IntersectsWith

		/// <summary>
		/// Returns a value indicating whether the node intersects the <paramref name="offset"/>.
		/// </summary>
		/// <param name="offset">The offset.</param>
		/// <returns>
		/// <c>true</c> if the node intersects the <paramref name="offset"/>; otherwise <c>false</c>.
		/// </returns>
		public bool IntersectsWith(int offset) {
			// Like Contains, but the end is inclusive, so [10-15] intersects offset 15 and does
			// not contain it.
			return ((this.HasStartOffset) && (offset >= this.startOffset) && ((!this.HasEndOffset) || (!(offset > this.endOffset))));
		}
		#endregion

		#region IsLanguageRoot

		/// <summary>
		/// Gets a value indicating whether the node is the root node of the ast it belongs to.
		/// </summary>
		/// <value>
		/// <c>true</c> if the node is the root node of the ast it belongs to; otherwise, <c>false</c>.
		/// </value>
		public virtual bool IsLanguageRoot {
			get {
				return false;
			}
		}
		#endregion

		#region Key

		/// <summary>
		/// Gets the unique key used to identify the AST node.
		/// </summary>
		/// <value>
		/// The unique key used to identify the AST node.
		/// </value>
		public virtual string Key {
			get {
				return this.GetType().FullName;
			}
		}
		#endregion

		#region LanguageTransitions

		/// <summary>
		/// Gets a collection of nested language transition nodes.
		/// </summary>
		/// <value>A collection of nested language transition nodes.</value>
		public IAstNodeList LanguageTransitions {
			get {
				// A new filtered view is returned on each call. Nodes added through it get
				// LanguageTransitionContextID, and nothing is copied.
				return new AstNodeListWrapper(this, 1);
			}
		}
		#endregion


		#region Length

		/// <summary>
		/// Gets the length.
		/// </summary>
		/// <value>The length.</value>
		public int Length {
			get {
				// Clamped at zero so an unset end reads as empty. With start 10 and end 9, the
				// length is 0.
				return Math.Max(0, this.endOffset - this.startOffset);
			}
		}
		#endregion

		#region NavigationOffset

		/// <summary>
		/// Gets a 0-based offset to use in navigations.
		/// </summary>
		/// <value>A 0-based offset to use in navigations.</value>
		public virtual int NavigationOffset {
			get {
				return this.startOffset;
			}
		}
		#endregion

		#region ParentNode
		/// <summary>
		/// Gets or sets the parent AST node.
		/// </summary>
		/// <value>The parent AST node.</value>
		public IAstNode ParentNode {
			get {
				return parentNode;
			}
			set {
				// Only direct self-assignment is rejected. Longer parent cycles are not checked
				// here.
				if (value == this) throw new ApplicationException(string.Format("The AST node '{0}' cannot be assigned as a child of itself.", this));
				parentNode = value;
			}
		}
		#endregion

		#region RootNode

		/// <summary>
		/// Gets the root node of the tree the current node resides in.
		/// </summary>
		/// <value>The root node of the tree the current node resides in.</value>
		public IAstNode RootNode {
			get {
				IAstNode result = this;
				while (result.ParentNode != null) result = result.ParentNode;
				return result;
			}
		}
		#endregion
		
		#region StartOffset

		private int startOffset = -1;

		/// <summary>
		/// Gets or sets the 0-based starting offset for this AST node.
		/// </summary>
		/// <value>The 0-based starting offset for this AST node.</value>
		public int StartOffset {
			get {
				return this.startOffset;
			}
			set {
				// A set end is kept as is. Otherwise the unset marker moves to start - 1, so
				// HasEndOffset stays false.
				if (this.HasEndOffset) {
					this.startOffset = value;
				}
				else {
					this.startOffset = value;
					this.endOffset = this.startOffset - 1;
				}
			}
		}
		#endregion

		#region TextRange
		/// <summary>
		/// Gets or sets the 0-based offset and length.
		/// </summary>
		/// <value>The 0-based offset and length.</value>
		public TextRange TextRange {
			get {
				return new TextRange(this.startOffset, this.endOffset);
			}
			set {
				// A deleted range keeps only its start, and the end is marked unset as start - 1.
				if (value.IsDeleted) {
					this.StartOffset = value.StartOffset;
					this.EndOffset = value.StartOffset - 1;
				}
				else {
					// Order matters: the StartOffset setter may rewrite the end, so EndOffset is
					// assigned afterwards.
					this.StartOffset = value.StartOffset;
					this.EndOffset = value.EndOffset;
				}
			}
		}
		#endregion

		#region ToString

		/// <summary>
		/// Returns a string which represents the object instance.
		/// </summary>
		/// <returns>A string which represents the object instance.</returns>
		public override string ToString() {
			// Renders as "[10-15] TypeName". Unset offsets show as -1 or as start - 1.
			return string.Format("[{0}-{1}] {2}", this.startOffset, this.endOffset, this.GetType().Name);
		}
		#endregion
		
		#region ToStringTree

		/// <summary>
		/// Returns the tree as a string.
		/// </summary>
		/// <returns>The tree as a string.</returns>
		public string ToStringTree() {
			StringBuilder result = new StringBuilder();
			this.ToStringTreeCore(result, 0);
			return result.ToString();
		}
		#endregion
		
	}

}
