namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Provides data for the <see cref="SyntaxEditor.BracketHighlighting"/> event.
	/// </summary>
	public class EditorViewBracketHighlightingEventArgs : EditorViewEventArgs {

		// Fields
		private IToken bracketToken;
		/// <summary>
		/// Both tokens are kept exactly as passed. Nothing here checks them for null or checks that
		/// they form a pair.
		/// </summary>
		private IToken matchingBracketToken;

		/// <summary>
		/// Initializes a new instance of the <see cref="EditorViewBracketHighlightingEventArgs"/> class.
		/// </summary>
		/// <param name="view">The <see cref="EditorView"/> that owns the container.</param>
		/// <param name="bracketToken">The token representing the bracket for which highlighting was triggered.</param>
		/// <param name="matchingBracketToken">The token representing the bracket that matches the highlighted bracket.</param>
		public EditorViewBracketHighlightingEventArgs(EditorView view, IToken bracketToken, IToken matchingBracketToken) : base(view) {
			// Handlers can replace either token through the setters, so the values read back later
			// may differ from the ones passed in here.
			this.bracketToken = bracketToken;
			this.matchingBracketToken = matchingBracketToken;
		}

		/// <summary>
		/// Gets or sets the token representing the bracket for which highlighting was triggered.
		/// </summary>
		public IToken BracketToken {
			get {
				return this.bracketToken;
			}
			// Writable so a handler can swap in a different bracket. Later reads of this instance
			// return the new token.
			set {
				this.bracketToken = value;
			}
		}

		/// <summary>
		/// Gets or sets the token representing the bracket that matches the highlighted bracket.
		/// </summary>
		public IToken MatchingBracketToken {
			get {
				return this.matchingBracketToken;
			}
			set {
				this.matchingBracketToken = value;
			}
		}

	}
}
