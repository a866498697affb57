using QuaneniaSoftware.ComponentModel;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents the base class for <see cref="ILexicalScope"/> implementations.
	/// </summary>
	public abstract class LexicalScopeBase : LogicalTreeNodeBase, ILexicalScope {

		/// <summary>
		/// Enabled unless a caller turns it off.
		/// </summary>
		private bool ancestorEndScopeCheckEnabled = true;
		private ILexicalState lexicalState;
		private LexicalScopeLexicalStateTransition lexicalStateTransition;
		private object tag;

		/// <summary>
		/// Initializes a new instance of the <see cref="LexicalScopeBase"/> class.
		/// </summary>
		public LexicalScopeBase() {
		}

		#region AncestorEndScopeCheckEnabled

		/// <summary>
		/// Gets or sets a value indicating whether ancestor end scopes are processed when an end scope is found that does
		/// not match its parent scope.
		/// </summary>
		/// <value>
		/// <c>true</c> if ancestor end scopes are processed when an end scope is found that does not match its parent scope; otherwise, <c>false</c>.
		/// </value>
		public bool AncestorEndScopeCheckEnabled {
			get { return this.ancestorEndScopeCheckEnabled; }
			set { this.ancestorEndScopeCheckEnabled = value; }
		}
		#endregion

		#region IsScopeEnd

		/// <summary>
		/// Returns a <see cref="MatchType"/> as to whether text matches an end scope.
		/// </summary>
		/// <param name="reader">An <see cref="ITextBufferReader"/> used to match text at the current parse offset.</param>
		/// <param name="lexicalParseData">A reference to a pre-existing lexical parse data instance that may be used for the matched text.
		/// This parameter is passed by reference to allow changing which lexical parse data instance is used.</param>
		/// <returns>A <see cref="MatchType"/> as to whether text matches an end scope.</returns>
		public abstract MatchType IsScopeEnd(ITextBufferReader reader, ref ITokenLexicalParseData lexicalParseData);

		#endregion

		#region IsScopeStart

		/// <summary>
		/// Returns a <see cref="MatchType"/> as to whether text matches a start scope.
		/// </summary>
		/// <param name="reader">An <see cref="ITextBufferReader"/> used to match text at the current parse offset.</param>
		/// <param name="lexicalParseData">A reference to a pre-existing lexical parse data instance that may be used for the matched text.
		/// This parameter is passed by reference to allow changing which lexical parse data instance is used.</param>
		/// <returns>A <see cref="MatchType"/> as to whether text matches a start scope.</returns>
		public abstract MatchType IsScopeStart(ITextBufferReader reader, ref ITokenLexicalParseData lexicalParseData);

		#endregion

		#region LexicalState

		/// <summary>
		/// Gets the lexical state the lexical scope belongs to.
		/// </summary>
		/// <value>The lexical state the lexical scope belongs to.</value>
		public ILexicalState LexicalState {
			get { return this.lexicalState; }
		}
		#endregion

		#region LexicalStateTransition

		/// <summary>
		/// Gets or sets the lexical state transition.
		/// </summary>
		/// <value>The lexical state transition.</value>
		public LexicalScopeLexicalStateTransition LexicalStateTransition {
			get {
				return lexicalStateTransition;
			}
			set {
				// Stores the reference and sets the transition's parent to this scope.
				if (lexicalStateTransition != null)
					lexicalStateTransition.Parent = null;
				lexicalStateTransition = value;
				if (lexicalStateTransition != null)
					lexicalStateTransition.Parent = this;
			}
		}
		#endregion

		#region OnParentChanged

		/// <summary>
		/// Raises the <see cref="LogicalTreeNodeBase.ParentChanged" /> event.
		/// </summary>
		protected override void OnParentChanged() {
			base.OnParentChanged();
			// The state is re-read on every parent change. It is null when the parent is not an
			// ILexicalState, such as a LexicalScopeLexicalStateTransition.
			this.lexicalState = this.Parent as ILexicalState;
		}
		#endregion

		#region Tag

		/// <summary>
		/// Gets or sets an object containing arbitrary data.
		/// </summary>
		/// <value>An object containing arbitrary data.</value>
		public object Tag {
			get { return this.tag; }
			set { this.tag = value; }
		}
		#endregion

	}

}
