namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents an AST node which designates a language transition had occurred.
	/// </summary>
	public sealed class LanguageTransitionAstNode : AstNodeBase, ICollapsibleNode, IOutliningNodeParseData {
		
		/// <summary>
		/// Initializes a new instance of the <see cref="LanguageTransitionAstNode"/> class.
		/// </summary>
		/// <param name="textRange">The text range.</param>
		public LanguageTransitionAstNode(TextRange textRange) : base(textRange) {
		}

		/// <summary>
		/// Explicit implementations forward to the AST offsets, so collapsing uses the same range
		/// as the node.
		/// </summary>
		int ICollapsibleNode.EndOffset { get { return this.EndOffset; } }
		/// <summary>
		/// Only a non-empty range can collapse. An unset end, which is start - 1, gives false.
		/// </summary>
		bool ICollapsibleNode.IsCollapsible { get { return (this.EndOffset > this.StartOffset); } }
		int ICollapsibleNode.StartOffset { get { return this.StartOffset; } }

		/// <summary>
		/// Transition nodes always show an outlining indicator.
		/// </summary>
		bool IOutliningNodeParseData.IndicatorVisible{ get { return true; } }
		bool IOutliningNodeParseData.IsLanguageTransition { get { return true; } }

		#region ContextID

		/// <summary>
		/// Gets or sets the context ID of the node.
		/// </summary>
		/// <value>The context ID of the node.</value>
		public override int ContextID {
			// Always 1. The setter does nothing, so list inserts and removals cannot change this
			// node's context.
			get {
				return AstNodeBase.LanguageTransitionContextID;
			}
			set {
			}
		}
		#endregion
		


		#region DisplayText

		/// <summary>
		/// Gets a value indicating the display text which should be display in navigations.
		/// </summary>
		/// <value>The display text which should be display in navigations.</value>
		public override string DisplayText {
			get {
				return "Language Transition";
			}
		}
		#endregion

	}

}
