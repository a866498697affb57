using QuaneniaSoftware.ComponentModel;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a lexical state with no custom behaviors.
	/// </summary>
	public class DefaultLexicalState : LogicalTreeNodeBase, ILexicalState {

		/// <summary>
		/// Used as the key until a caller replaces it.
		/// </summary>
		private string defaultTokenKey = "DefaultToken";

		private LexicalStateCollection childLexicalStates;
		private HighlightingStyle defaultHighlightingStyle;
		/// <summary>
		/// Defaults to 0 until it is assigned.
		/// </summary>
		private int defaultTokenID;
		private int id;
		private string key;
		private LexicalScopeCollection lexicalScopes;
		private ILexicalState lexicalStateTransitionLexicalState;
		private object tag;

		/// <summary>
		/// Initializes a new instance of the <see cref="DefaultLexicalState"/> class.
		/// </summary>
		/// <param name="id">The ID to be assigned to the lexical state.  This ID must be unique per language.</param>
		/// <param name="key">The unique key to be assigned to the lexical state.</param>
		public DefaultLexicalState(int id, string key) {
			this.id = id;
			this.key = key;
			// Both collections are owned by this state, created once here, and never null.
			this.childLexicalStates = new LexicalStateCollection(this);
			this.lexicalScopes = new LexicalScopeCollection(this);
		}

		#region ChildLexicalStates

		/// <summary>
		/// Gets the list of child lexical states.
		/// </summary>
		/// <value>The list of child lexical states.</value>
		public LexicalStateCollection ChildLexicalStates {
			get { return this.childLexicalStates; }
		}
		#endregion

		#region DefaultHighlightingStyle

		/// <summary>
		/// Gets or sets the default <see cref="HighlightingStyle"/> to use.
		/// </summary>
		/// <value>The default <see cref="HighlightingStyle"/> to use.</value>
		public HighlightingStyle DefaultHighlightingStyle {
			get { return this.defaultHighlightingStyle; }
			set { this.defaultHighlightingStyle = value; }
		}
		#endregion

		#region DefaultTokenID

		/// <summary>
		/// Gets or sets the default token ID to use for plain-text lexical tokens.
		/// </summary>
		/// <value>The default token ID to use for plain-text lexical tokens.</value>
		public int DefaultTokenID {
			get { return this.defaultTokenID; }
			set { this.defaultTokenID = value; }
		}
		#endregion

		#region DefaultTokenKey

		/// <summary>
		/// Gets or sets the default token key to use for lexical tokens.
		/// </summary>
		/// <value>The default token key to use for lexical tokens.</value>
		public string DefaultTokenKey {
			get { return this.defaultTokenKey; }
			set { this.defaultTokenKey = value; }
		}
		#endregion

		#region ID

		/// <summary>
		/// Gets the unique ID of the lexical state.
		/// </summary>
		/// <value>The unique ID of the lexical state.</value>
		public int ID {
			get { return this.id; }
		}
		#endregion

		#region Key

		/// <summary>
		/// Gets the unique key of the lexical state.
		/// </summary>
		/// <value>The unique key of the lexical state.</value>
		public string Key {
			get { return this.key; }
		}
		#endregion

		#region Language

		/// <summary>
		/// Gets the language that contains the lexical state.
		/// </summary>
		/// <value>The language that contains the lexical state.</value>
		public SyntaxLanguage Language {
			// Null while the parent is not a SyntaxLanguage, for example before the state is added
			// to a language.
			get { return this.Parent as SyntaxLanguage; }
		}
		#endregion

		#region LexicalScopes

		/// <summary>
		/// Gets the list of direct child lexical scopes.
		/// </summary>
		/// <value>The lexical scopes.</value>
		public LexicalScopeCollection LexicalScopes {
			get { return this.lexicalScopes; }
		}
		#endregion

		#region LexicalStateTransitionLexicalState

		/// <summary>
		/// Gets or sets the <see cref="ILexicalState"/> the lexical state should transition to when processing content in error.
		/// </summary>
		/// <value>The <see cref="ILexicalState"/> the lexical state should transition to when processing content in error.</value>
		public ILexicalState LexicalStateTransitionLexicalState {
			get { return this.lexicalStateTransitionLexicalState; }
			set { this.lexicalStateTransitionLexicalState = value; }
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
