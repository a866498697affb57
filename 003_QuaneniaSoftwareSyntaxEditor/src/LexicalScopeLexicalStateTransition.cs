using QuaneniaSoftware.ComponentModel;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a lexical state transition for a lexical scope that defines both parent and child related lexical scopes.
	/// </summary>
	public class LexicalScopeLexicalStateTransition : LogicalTreeNodeBase {
		private ILexicalScope childLexicalScope;
		private ILexicalState childLexicalState;
		private ILexicalScope parentLexicalScope;

		/// <summary>
		/// Initializes a new instance of the <see cref="LexicalScopeLexicalStateTransition"/> class.
		/// </summary>
		/// <param name="childLexicalState">The child lexical state.</param>
		/// <param name="childLexicalScope">The child lexical scope.</param>
		public LexicalScopeLexicalStateTransition(ILexicalState childLexicalState, ILexicalScope childLexicalScope) {
			this.childLexicalState = childLexicalState;
			this.childLexicalScope = childLexicalScope;
			// The child scope's parent becomes this transition, so its LexicalState reads null. A
			// null scope throws here.
			childLexicalScope.Parent = this;
		}

		#region ChildLexicalScope

		/// <summary>
		/// Gets the child lexical scope.
		/// </summary>
		/// <value>The child lexical scope.</value>
		public ILexicalScope ChildLexicalScope {
			get {
				return childLexicalScope;
			}
		}
		#endregion

		#region ChildLexicalState

		/// <summary>
		/// Gets the child lexical state.
		/// </summary>
		/// <value>The child lexical state.</value>
		public ILexicalState ChildLexicalState {
			get {
				return childLexicalState;
			}
		}
		#endregion

		#region OnParentChanged

		/// <summary>
		/// Raises the <see cref="LogicalTreeNodeBase.ParentChanged" /> event.
		/// </summary>
		protected override void OnParentChanged() {
			base.OnParentChanged ();
			// Set only through a parent change, so it stays null until this transition is attached
			// to a scope.
			parentLexicalScope = Parent as ILexicalScope;
		}
		#endregion

		#region ParentLexicalScope

		/// <summary>
		/// Gets the parent lexical scope.
		/// </summary>
		/// <value>The parent lexical scope.</value>
		public ILexicalScope ParentLexicalScope {
			get {
				return parentLexicalScope;
			}
		}

		#endregion

	}

}
