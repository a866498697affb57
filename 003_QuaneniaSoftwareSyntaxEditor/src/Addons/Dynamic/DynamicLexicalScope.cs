using System.IO;
using QuaneniaSoftware.ComponentModel;

namespace QuaneniaSoftware.SyntaxEditor.Addons.Dynamic {
	/// <summary>
	/// Represents a lexical scope for a <see cref="SyntaxLanguage" />.
	/// </summary>
	public class DynamicLexicalScope : LogicalTreeNodeBase, ILexicalScope, ILogicalTreeNode {

		// Private Fields (7) 

		private bool ancestorEndScopeCheckEnabled = true;
		/// <summary>
		/// Each pattern group and the transition are owned as logical-tree children; their setters
		/// keep Parent in step.
		/// </summary>
		private LexicalPatternGroup endLexicalPatternGroup;
		/// <summary>
		/// This is not set directly; OnParentChanged derives it from the parent node.
		/// </summary>
		private DynamicLexicalState lexicalState;
		private LexicalScopeLexicalStateTransition lexicalStateTransition;
		private LexicalPatternGroup startLexicalPatternGroup;
		private object tag;
		private LexicalScopeXmlLoadInfo xmlLoadInfo;

		/// <summary>
		/// Returns the <see cref="LexicalScopeXmlLoadInfo" /> instance.
		/// </summary>
		/// <value>A <see cref="LexicalScopeXmlLoadInfo" /> instance.</value>
		internal LexicalScopeXmlLoadInfo XmlLoadInfo {
			get {
				return xmlLoadInfo;
			}
			set {
				xmlLoadInfo = value;
			}
		}

		/// <summary>
		/// Gets or sets whether to enable this node's ancestors in end scope checking.
		/// </summary>
		/// <value><see langword="true" /> to enable this node's ancestors in end scope checking; otherwise, <see langword="false" />.</value>
		public bool AncestorEndScopeCheckEnabled {
			get {
				// Defaults to true.
				return this.ancestorEndScopeCheckEnabled;
			}
			set {
				this.ancestorEndScopeCheckEnabled = value;
			}
		}

		/// <summary>
		/// Gets or sets the <see cref="LexicalPatternGroup" /> that defines the end of the scope.
		/// </summary>
		/// <value>A <see cref="LexicalPatternGroup" /> instance.</value>
		public LexicalPatternGroup EndLexicalPatternGroup {
			get {
				return this.endLexicalPatternGroup;
			}
			set {
				// Assigning the same group again returns early so it is not detached and
				// reattached.
				if (this.endLexicalPatternGroup == value) return;
				// The old group is detached first so it no longer reports this scope as its
				// parent.
				if (this.endLexicalPatternGroup != null) ((ILogicalTreeNode)this.endLexicalPatternGroup).Parent = null;
				this.endLexicalPatternGroup = value;
				// The new group becomes a child of this scope; assigning null only clears the
				// slot.
				if (this.endLexicalPatternGroup != null) ((ILogicalTreeNode)this.endLexicalPatternGroup).Parent = this;
			}
		}

		/// <summary>
		/// Reads the text from the given <see cref="ITextBufferReader" /> and returns a value indicating whether it is a match for the end of this scope.
		/// </summary>
		/// <param name="reader">An <see cref="ITextBufferReader" />.</param>
		/// <param name="lexicalParseData">An <see cref="ITokenLexicalParseData" /> that will be populated upon return if a match is found.</param>
		/// <returns>The <see cref="MatchType" />.</returns>
		/// <remarks>The position of the <see cref="ITextBufferReader" /> must be reset within your implementation.</remarks>
		public MatchType IsScopeEnd(ITextBufferReader reader, ref ITokenLexicalParseData lexicalParseData) {
			// A scope without an end group never reports an end match.
			if (this.endLexicalPatternGroup != null) {
				LexicalPattern lexicalPattern;
				MatchType foundMatchType = this.endLexicalPatternGroup.Match(reader, out lexicalPattern);
				if (foundMatchType != MatchType.NoMatch) {
					// The parse data is overwritten only on a match; after NoMatch the caller's
					// value is left unchanged.
					lexicalParseData = new LexicalPatternTokenLexicalParseData(lexicalPattern);
				}
				// The group's match type is returned as is, not just match or no match.
				return foundMatchType;
			}
			return MatchType.NoMatch;
		}

		/// <summary>
		/// Reads the text from the given <see cref="ITextBufferReader" /> and returns a value indicating whether it is a match for the start of this scope.
		/// </summary>
		/// <param name="reader">An <see cref="ITextBufferReader" />.</param>
		/// <param name="lexicalParseData">An <see cref="ITokenLexicalParseData" /> that will be populated upon return if a match is found.</param>
		/// <returns>The <see cref="MatchType" />.</returns>
		/// <remarks>The position of the <see cref="ITextBufferReader" /> must be reset within your implementation.</remarks>
		public MatchType IsScopeStart(ITextBufferReader reader, ref ITokenLexicalParseData lexicalParseData) {
			// A scope without a start group never reports a start match.
			if (this.startLexicalPatternGroup != null) {
				LexicalPattern lexicalPattern;
				MatchType foundMatchType = this.startLexicalPatternGroup.Match(reader, out lexicalPattern);
				if (foundMatchType != MatchType.NoMatch) {
					// As with the end check, the parse data is filled only when something matched.
					lexicalParseData = new LexicalPatternTokenLexicalParseData(lexicalPattern);
				}
				return foundMatchType;
			}
			return MatchType.NoMatch;
		}

		/// <summary>
		/// Returns a reference to the associated <see cref="ILexicalState" />.
		/// </summary>
		/// <value>An <see cref="ILexicalState" />.</value>
		public ILexicalState LexicalState {
			get {
				// This is null until the scope is parented under a DynamicLexicalState.
				return this.lexicalState;
			}
		}

		/// <summary>
		/// Gets or sets the <see cref="LexicalScopeLexicalStateTransition" /> if one is defined; otherwise, <see langword="null" />.
		/// </summary>
		/// <value>A <see cref="LexicalScopeLexicalStateTransition" /> instance or <see langword="null" />.</value>
		public LexicalScopeLexicalStateTransition LexicalStateTransition {
			get {
				return this.lexicalStateTransition;
			}
			set {
				// The same early return and detach-then-attach order as the pattern group setters
				// keeps a single parent.
				if (this.lexicalStateTransition == value) return;
				if (this.lexicalStateTransition != null) ((ILogicalTreeNode)this.lexicalStateTransition).Parent = null;
				this.lexicalStateTransition = value;
				if (this.lexicalStateTransition != null) ((ILogicalTreeNode)this.lexicalStateTransition).Parent = this;
			}
		}

		/// <summary>
		/// Called when the <see cref="ILogicalTreeNode.Parent" /> property has changed.
		/// </summary>
		/// <remarks>
		/// Plugin developers should override this method to handle specific changes to the <see cref="ILogicalTreeNode.Parent" /> property.  When overriding this method, the base
		/// class should always be called to ensure propagation of the event through the logical tree.
		/// </remarks>
		protected override void OnParentChanged() {
			// The base runs first so the change propagates through the tree. The 'as' cast then
			// leaves the state null when the parent is not a DynamicLexicalState.
			base.OnParentChanged();
			this.lexicalState = ((ILogicalTreeNode)this).Parent as DynamicLexicalState;
		}

		/// <summary>
		/// Gets or sets the <see cref="LexicalPatternGroup" /> that defines the start of the scope.
		/// </summary>
		/// <value>A <see cref="LexicalPatternGroup" /> instance.</value>
		public LexicalPatternGroup StartLexicalPatternGroup {
			get {
				return this.startLexicalPatternGroup;
			}
			set {
				// The early return for the same value avoids a needless detach and reattach.
				if (this.startLexicalPatternGroup == value) return;
				if (this.startLexicalPatternGroup != null) ((ILogicalTreeNode)this.startLexicalPatternGroup).Parent = null;
				this.startLexicalPatternGroup = value;
				// The start group joins the logical tree under this scope; null clears it.
				if (this.startLexicalPatternGroup != null) ((ILogicalTreeNode)this.startLexicalPatternGroup).Parent = this;
			}
		}

		/// <summary>
		/// Gets or sets an optional value associated with this node.
		/// </summary>
		/// <value>An optional value.</value>
		public object Tag {
			get {
				return this.tag;
			}
			set {
				this.tag = value;
			}
		}
	}
}
