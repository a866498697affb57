using System;

namespace QuaneniaSoftware.SyntaxEditor.Addons.Dynamic {

	/// <summary>
	/// Represents a token that interacts with the <see cref="DynamicLexicalParser"/> class.
	/// </summary>
	internal class InvalidLexicalParseData : LexicalStateTokenLexicalParseData {

		/// <summary>
		/// Initializes a new instance of the <see cref="InvalidLexicalParseData"/> class.
		/// </summary>
		/// <param name="lexicalState">The <see cref="ILexicalState"/> in which this <see cref="ILexicalParseData"/> applies.</param>
		internal InvalidLexicalParseData(ILexicalState lexicalState) : base(lexicalState) {}

		/// <summary>
		/// Returns a value indicating whether this instance is equal to the specified <see cref="Object"/>.
		/// </summary>
		/// <returns><see langword="true"/> if this instance is equal to <i>obj</i>; otherwise, <see langword="false"/>.</returns>
		public override Boolean Equals(Object obj) {
			// Only another InvalidLexicalParseData can match; the base then compares the lexical
			// state by reference.
			if ((obj == null) || !(obj is InvalidLexicalParseData)) return false;
			return base.Equals((InvalidLexicalParseData)obj);
		}

		/// <summary>
		/// Returns the hash code for this instance.
		/// </summary>
		/// <returns>The hash code.</returns>
		public override Int32 GetHashCode() {
			// The hash comes from the state alone, which agrees with Equals because equal
			// instances share that state.
			return base.GetHashCode();
		}

		/// <summary>
		/// Gets the unique Integer ID applied to tokens identified by this <see cref="ILexicalParseData"/>.
		/// </summary>
		/// <value>The unique Integer ID applied to tokens identified by this <see cref="ILexicalParseData"/>.</value>
		public override Int32 TokenID {
			// Replaces the state's DefaultTokenID, so invalid text gets the reserved ID 0 and not
			// the state default.
			get { return DynamicToken.InvalidTokenID; }
		}

		/// <summary>
		/// Gets the unique key to apply to tokens identified by this <see cref="ILexicalParseData"/>.
		/// </summary>
		/// <value>The unique key to apply to tokens identified by this <see cref="ILexicalParseData"/>.</value>
		public override String TokenKey {
			// The fixed key replaces the state's DefaultTokenKey in the same way as TokenID.
			get { return "InvalidToken"; }
		}

	}

}
