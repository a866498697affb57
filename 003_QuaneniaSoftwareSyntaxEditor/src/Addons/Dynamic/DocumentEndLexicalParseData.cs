namespace QuaneniaSoftware.SyntaxEditor.Addons.Dynamic {

	/// <summary>
	/// Implements an <see cref="ITokenLexicalParseData" />.
	/// </summary>
	internal class DocumentEndLexicalParseData : LexicalStateTokenLexicalParseData {

		/// <summary>
		/// Initializes a new instance of the <b>DocumentEndLexicalParseData</b> class.
		/// </summary>
		internal DocumentEndLexicalParseData(ILexicalState lexicalState) : base(lexicalState) {
		}

		/// <summary>
		/// Determines whether the specified object is equal to this instance.
		/// </summary>
		/// <param name="obj">The object to compare.</param>
		/// <returns><see langword="true" /> if the objects are equal; otherwise, <see langword="false" />.</returns>
		public override bool Equals(object obj) {
			// Only another DocumentEndLexicalParseData can be equal; the base then decides. Other
			// parse data with the same lexical state compares unequal.
			if ((obj == null) || (!(obj is DocumentEndLexicalParseData))) return false;
			return base.Equals(obj);
		}

		/// <summary>
		/// Returns a hash code for this instance.
		/// </summary>
		/// <returns>A hash code for this instance.</returns>
		public override int GetHashCode() {
			// This defers to the base so that equal instances, as decided by the base, hash alike.
			return base.GetHashCode();
		}

		/// <summary>
		/// Gets the token ID associated with this <see cref="ITokenLexicalParseData" /> instance.
		/// </summary>
		/// <value>An <see cref="int" /> value.</value>
		public override int TokenID {
			get {
				// Every instance reports the same fixed ID regardless of its lexical state.
				return -1;
			}
		}

		/// <summary>
		/// Gets the token key associated with this <see cref="ITokenLexicalParseData" /> instance.
		/// </summary>
		/// <value>A <see cref="string" /> value.</value>
		public override string TokenKey {
			get {
				// The key is a fixed string shared by all instances.
				return "DocumentEndToken";
			}
		}
	}
}
